/*
 * Runs a command-line front end for a licence client. It reads a base-64 public key from the file
 * named by the first argument, builds a Licencing object from it and dispatches on the second
 * argument to check, activate, info, requery or hash. Each handled command returns 0. An
 * ArgumentException or FormatException gives its message and 1, and a wrong argument count or an
 * unknown command gives the usage text and 2.
 */
using QuabeTec;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace QuabeTecExample
{
    // QuabeTec licence client from the command line; the licence file is licence.dat in the current directory,
    // the server is QUABETEC_LICENCE_SERVER (or the built-in address)
    public static class Program
    {
        private const string Usage = "usage: QuabeTecExample <public key file (base-64 CSP blob)> check | activate <licence key> <port> | info <licence key>... | requery <port> | hash";

        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            try
            {
                // A malformed key makes Convert.FromBase64String throw FormatException, which the
                // filter below turns into exit code 1; an IOException from reading the key file is
                // not in that filter and propagates.
                var Licencing = new Licencing(Convert.FromBase64String(File.ReadAllText(args[0]).Trim()));
                switch (args[1])
                {
                    case "check":
                        var Activated = Licencing.CheckActivationState(out string MachineHash);
                        Console.WriteLine(Activated ? $"true: {Licencing.Info.Owner}, {Licencing.Info.GradeName}, expires {Licencing.Info.Expires}, requery by {Licencing.Info.RequeryBy}" : "false");
                        return 0;
                    // The when guards mean a known command with the wrong number of arguments
                    // leaves the switch and ends with the usage text and exit code 2.
                    case "activate" when args.Length == 4:
                        Console.WriteLine(await Licencing.PerformActivation(args[2], int.Parse(args[3])));
                        return 0;
                    case "info" when args.Length > 2:
                        // One key is wrapped in a one-element array so that both paths give a
                        // sequence; null entries are skipped, and only when all are null does "no
                        // licence known" appear.
                        var Infos = args.Length == 3 ? new[] { await Licencing.GetLicenceInfo(args[2]) } : await Licencing.GetLicenceInfos(args.Skip(2));
                        foreach (var Info in Infos.Where(i => i != null))
                            Console.WriteLine($"{Info.LicenceKey}: {Info.ProductName}, {Info.GradeName}, expires {Info.Expires}, usage {Info.Usage}");
                        if (!Infos.Any(i => i != null))
                            Console.WriteLine("no licence known");
                        return 0;
                    case "requery" when args.Length == 3:
                        // As a program does: read the licence (and its activation) from the licence file, then requery it
                        Console.WriteLine(!Licencing.CheckActivationState(out _) ? "false: no valid licence in licence.dat"
                            : await Licencing.Requery(int.Parse(args[2])) ? "true" : "false: refused, licence file removed");
                        return 0;
                    case "hash":
                        Console.WriteLine(Licencing.GetPreferredMachineHash());
                        return 0;
                }
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            Console.Error.WriteLine(Usage);
            return 2;
        }
    }
}
