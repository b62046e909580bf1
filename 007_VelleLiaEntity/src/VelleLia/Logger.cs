/*
 * Writes outgoing command strings to a command log in shortened form. Any failure while doing so
 * goes to a second exception log instead of being thrown. Both loggers are static and shared by
 * every call.
 */
using LoggerrStandard;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace VelleLia
{
    class Logger
    {
        private static LoggerClass CommandLogger = new LoggerClass("NORRELIXFisCatCommandLogger",60,2,5,5);
        private static LoggerClass CommandExceptionLogger = new LoggerClass("NORRELIXFisCatCommandExceptionLogger", 60, 2, 5, 5);

        public async static Task Log(string command)
        {
            try
            {
                string s = "";
                if (!string.IsNullOrEmpty(command))
                {
                    var parts = command.Split('\t');

                    // The first tab-separated field decides how much is kept, and the kept fields
                    // are rejoined with the literal text "[TAB]". For sar, sfr, bbar and bbr only
                    // the first seven fields plus field 14 (and 15 for bbr) survive, with "..."
                    // marking the gap. For example, a sar line of 15 fields keeps fields 0 to 6
                    // and field 14.
                    switch (parts[0])
                    {
                        case "command=ofr":
                            s = string.Join("[TAB]", parts, 0, 5);
                            break;
                        case "command=fct":
                            s = string.Join("[TAB]", parts, 0, 4);
                            break;
                        case "command=sar":
                            s = string.Join("[TAB]", parts, 0, 7);
                            // A command with too few fields throws here or in the Join. The catch
                            // below logs that exception, so the command never reaches the command
                            // log.
                            s += "[TAB]...[TAB]" + parts[14];
                            break;
                        case "command=sfr":
                            s = string.Join("[TAB]", parts, 0, 7);
                            s += "[TAB]...[TAB]" + parts[14];
                            break;
                        case "command=bbr":
                            s = string.Join("[TAB]", parts, 0, 7);
                            s += "[TAB]...[TAB]" + parts[14] + "[TAB]" + parts[15];
                            break;
                        case "command=bbar":
                            s = string.Join("[TAB]", parts, 0, 7);
                            s += "[TAB]...[TAB]" + parts[14];
                            break;
                        default:
                            s = string.Join("[TAB]", parts);
                            break;
                    }

                    CommandLogger.StringLogger(s);
                }
            }
            catch (Exception e)
            {
                CommandExceptionLogger.ExceptionLogger(e);                
            }

        }

    }
}
