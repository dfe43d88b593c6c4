/*
 * Holds one process-wide GlobalContext, made when the type initializes, whose single
 * AppSettingsReader every caller of Instance() shares.
 */
using gov.va.med.vbecs.Common.Configuration;

namespace gov.va.med.vbecs.Common.AppServices
{
    public class GlobalContext
    {
        private static readonly GlobalContext _instance = new GlobalContext();

        public static GlobalContext Instance()
        {
            return _instance;
        }

        public AppSettingsReader AppSettingsReader { get; } = new AppSettingsReader();
    }
}
