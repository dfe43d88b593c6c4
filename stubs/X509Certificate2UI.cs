// Stand-in for Windows' certificate selection dialog, which Mono lacks: it lists the certificates
// on the console and reads the choice from standard input. The library builds with it under Mono.
namespace System.Security.Cryptography.X509Certificates
{
    internal enum X509SelectionFlag
    {
        SingleSelection
    }

    internal static class X509Certificate2UI
    {
        /// <summary>
        /// Returns the chosen certificate, or an empty collection when the user cancels with an
        /// empty line or the end of input.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            Console.WriteLine(title);
            Console.WriteLine(message);
            for (var i = 0; i < certificates.Count; i++)
                Console.WriteLine($"{i + 1}) {certificates[i].Subject}, issued by {certificates[i].Issuer}, valid until {certificates[i].NotAfter:d}");

            var selected = new X509Certificate2Collection();
            while (true)
            {
                Console.Write("Certificate number (an empty line cancels): ");
                var line = Console.ReadLine();
                if (string.IsNullOrWhiteSpace(line))
                    return selected;
                int choice;
                if (int.TryParse(line, out choice) && choice >= 1 && choice <= certificates.Count)
                {
                    selected.Add(certificates[choice - 1]);
                    return selected;
                }
            }
        }

        /// <summary>
        /// The console has no owner window, so the handle is not used.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
        {
            return SelectFromCollection(certificates, title, message, selectionFlag);
        }
    }
}
