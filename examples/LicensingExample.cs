/*
 * Prints the machine identifiers from ComputerInformation. It then writes a licence request built
 * from them to a temporary file and deserializes it again to show the round trip. Finally it loads
 * the licence files of a folder and checks one application code. The folder and the code come from
 * the first two arguments when these are given.
 */
using ZALVOLOR.Licensing;

// 002: this machine's identifiers, a licence request written and read back, then the licence
// files of a folder checked for an application code.
static class LicensingExample
{
    public static void Run(string[] args)
    {
        string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "licences");
        string appCode = args.Length > 1 ? args[1] : "RIQBOST";

        Console.WriteLine("computer name:   " + ComputerInformation.GetComputerName());
        Console.WriteLine("hardware id:     " + ComputerInformation.GetHardwareId());
        Console.WriteLine("MAC:             " + ComputerInformation.GetMacAddress());
        Console.WriteLine("activation code: " + ComputerInformation.GetActivationCode());

        string requestPath = Path.Combine(Path.GetTempPath(), "licence-request.xml");
        LicenseRequestFileSerializer.Serialize(new LicenseRequestFile
        {
            ApplicationCode = appCode,
            LicensedTo = "Example Ltd",
            ComputerName = ComputerInformation.GetComputerName(),
            Mac = ComputerInformation.GetMacAddress(),
            HardwareId = ComputerInformation.GetHardwareId(),
            Type = LicenseType.Full
        }, requestPath);
        var request = LicenseRequestFileSerializer.Deserialize(requestPath);
        Console.WriteLine($"request {requestPath}: {request.ApplicationCode} for {request.LicensedTo} on {request.ComputerName}");

        bool valid;
        try
        {
            // Any failure to load or check the licences is reported and counted as not valid, so
            // Run does not throw from here.
            var licences = new LicenseFileCollection(folder);
            Console.WriteLine($"{licences.NumberOfLicenses} licence file(s) loaded from {folder}");
            valid = licences.IsLicenseValid(appCode);
        }
        catch (ArgumentNullException ex) when (typeof(LicenseFile).Assembly.GetManifestResourceInfo("ZALVOLOR.Licensing.PublicKey.xml") == null)
        {
            // This branch is taken only for an ArgumentNullException raised while the embedded
            // public-key resource is absent from the licensing assembly; the same exception
            // otherwise falls to the general catch below.
            Console.WriteLine($"licences in {folder} refused (the maker's public key is not in this build): {ex.GetType().Name}: {ex.Message}");
            valid = false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"licences in {folder} not read: {ex.GetType().Name}: {ex.Message}");
            valid = false;
        }
        Console.WriteLine($"licence for {appCode}: {(valid ? "valid" : "not valid")}");
    }
}
