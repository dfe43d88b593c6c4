namespace gov.va.med.VBECS.XWBRPCBroker
{
    /// <summary>
    /// Provides access to relevant instances of SAML-related services and configurations.
    /// </summary>
    public class SamlContext
    {
        /// <summary>
        /// Guards creation of the single shared instance; Instance() takes it only when no instance
        /// has been published yet.
        /// </summary>
        private static object LocatorLock = new object();
        /// <summary>
        /// Volatile, so a thread that skips the lock in Instance() sees a fully built context,
        /// including its token provider.
        /// </summary>
        private static volatile SamlContext _internalInstance;

        private SamlContext()
        {
        }

        /// <summary>
        /// Create an instance of a SAML context if we have no already created one.
        /// This implementation uses a lock to ensure that only one instance is created.
        /// </summary>
        /// <returns>Instance of SAML Context</returns>
        public static SamlContext Instance()
        {
            // Fast path: once the instance is published, callers never take the lock.
            if (_internalInstance != null)
                return _internalInstance;

            lock (LocatorLock)
            {
                //reset it in case another instance was made while we were locked
                if (_internalInstance == null)
                {
                    // The provider is assigned before the context is published, so no caller can
                    // see a context whose SamlTokenProvider is null.
                    var context = new SamlContext();
                    context.SamlTokenProvider = new SamlTokenProvider();
                    _internalInstance = context;
                }
            }

            return _internalInstance;
        }
        
        /// <summary>
        /// An instance of a provider that fetches SAML tokens.
        /// </summary>
        public SamlTokenProvider SamlTokenProvider { get; private set; }
    }
}
