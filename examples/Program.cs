// Runs one library's short example: dotnet run --project examples -- <name> [arguments]
var rest = args.Skip(1).ToArray();
switch (args.FirstOrDefault())
{
    case "logger": LoggerExample.Run(rest); break;
    case "licensing": LicensingExample.Run(rest); break;
    case "fiscal": FiscalExample.Run(rest); break;
    case "retail": RetailExample.Run(rest).GetAwaiter().GetResult(); break;
    case "scale": ScaleExample.Run(rest); break;
    default:
        Console.WriteLine("usage: dotnet run --project examples -- <logger|licensing|scale|retail|fiscal> [arguments]");
        return 1;
}
return 0;
