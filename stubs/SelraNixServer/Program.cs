// Stand-in for the product's backend: serves the backend routes on 127.0.0.1 until it is stopped.
using System;
using System.Collections.Generic;
using System.Threading;

namespace SelraNixServer
{
    public static class Program
    {
        /// <summary>
        /// Arguments: --port N, --blob URI and --table URI (the storage account's endpoints, by
        /// default Azurite's), --account-key KEY, one --account e-mail:password per account, and
        /// --managed-libraries FILE, a JSON file of managed libraries with their articles.
        /// </summary>
        public static void Main(string[] args)
        {
            Dictionary<string, List<string>> options = new Dictionary<string, List<string>>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (!options.ContainsKey(args[i])) options[args[i]] = new List<string>();
                options[args[i]].Add(args[i + 1]);
            }
            string Option(string name, string fallback) => options.ContainsKey(name) ? options[name][0] : fallback;

            using (BackendServer server = new BackendServer(
                int.Parse(Option("--port", "5080")),
                new Uri(Option("--blob", "http://127.0.0.1:10000/devstoreaccount1")),
                new Uri(Option("--table", "http://127.0.0.1:10002/devstoreaccount1")),
                Option("--account-key", BackendServer.DevelopmentAccountKey)))
            {
                foreach (string account in options.ContainsKey("--account") ? options["--account"] : new List<string>())
                {
                    int colon = account.IndexOf(':');
                    server.AddAccount(account.Substring(0, colon), account.Substring(colon + 1));
                }
                foreach (string file in options.ContainsKey("--managed-libraries") ? options["--managed-libraries"] : new List<string>()) server.AddManagedLibraries(file);
                server.Start();
                Console.WriteLine("Backend stand-in listening on " + server.Address);
                new ManualResetEvent(false).WaitOne();
            }
        }
    }
}
