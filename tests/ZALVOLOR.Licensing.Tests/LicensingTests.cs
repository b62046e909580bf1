/*
 * Checks license XML signing and how license files, codes and folders are validated. Signatures
 * are made with keys generated for each test, so they verify only against that same key.
 * LicenseFile objects are built in memory with a chosen computer, application and expiry, then
 * checked against a fixed application code. The last test writes a self-signed file to a temporary
 * folder, which is deleted afterwards.
 */
using System.Security.Cryptography;
using System.Xml;
using Xunit;
using ZALVOLOR.Licensing;

public class XMLSigningTests
{
    /// <summary>
    /// Loads a fixed one-element license and signs it in place with the given key.
    /// </summary>
    static XmlDocument Signed(RSA key)
    {
        var doc = new XmlDocument();
        doc.LoadXml("<LicenseFile><ApplicationCode>RIQBOST</ApplicationCode></LicenseFile>");
        XMLSigning.SignXmlDocument(key, doc);
        return doc;
    }

    [Fact]
    public void A_signature_verifies_with_its_own_key_only_and_not_after_tampering()
    {
        using var key = RSA.Create(2048);
        using var other = RSA.Create(2048);

        Assert.True(XMLSigning.VerifyXmlDocument(key, Signed(key)));
        // The signature is valid in itself, but a different key must not accept it.
        Assert.False(XMLSigning.VerifyXmlDocument(other, Signed(key)));

        var tampered = Signed(key);
        // The text is changed after signing, so the signed content no longer matches.
        tampered.DocumentElement!["ApplicationCode"]!.InnerText = "RIQHOPR";
        Assert.False(XMLSigning.VerifyXmlDocument(key, tampered));
    }
}

public class LicenseFileTests
{
    /// <summary>
    /// By default the computer name is empty, and the tests show that an empty name passes the
    /// computer check. The default expiry is ten days ahead.
    /// </summary>
    static LicenseFile File(string computer = "", string app = "RIQBOST", int days = 10) => new LicenseFile
    {
        ComputerName = computer,
        ApplicationCode = app,
        ExpiryDate = DateTime.Now.AddDays(days)
    };

    [Fact]
    public void A_licence_for_this_computer_and_application_is_valid_until_it_expires()
    {
        Assert.True(File(Environment.MachineName).IsLicenseValid("RIQBOST"));
        // An expired license returns false, whereas a wrong computer or application throws.
        Assert.False(File(days: -1).IsLicenseValid("RIQBOST"));
    }

    [Theory]
    [InlineData("another-computer", "RIQBOST", "License is not for this computer")]
    [InlineData("", "RIQHOPR", "License is not for this application")]
    public void A_licence_for_another_computer_or_application_is_refused(string computer, string app, string message)
    {
        var ex = Assert.Throws<LicenseNotValidException>(() => File(computer, app).IsLicenseValid("RIQBOST"));
        Assert.Equal(message, ex.Message);
    }

    [Fact]
    public void A_feature_is_valid_only_when_listed_and_not_expired()
    {
        var file = File();
        file.Features.Add(new LicenseFile.Feature { FeatureCode = "F1", ExpiryDate = DateTime.Now.AddDays(1) });
        file.Features.Add(new LicenseFile.Feature { FeatureCode = "F2", ExpiryDate = DateTime.Now.AddDays(-1) });

        Assert.True(file.IsLicenseValid("RIQBOST", "F1"));
        Assert.False(file.IsLicenseValid("RIQBOST", "F2"));
        // F3 is not listed, so it is refused just like the expired F2.
        Assert.False(file.IsLicenseValid("RIQBOST", "F3"));
    }

    [Theory]
    [InlineData("not a code")]
    [InlineData("0000-0000-0000-0000-0000-0000")]
    public void Licence_codes_that_fail_the_pattern_or_checksum_give_no_expiry(string code)
    {
        // The utility and the License property both return null for a code that fails the pattern
        // or the checksum.
        Assert.Null(LicenseCodeUtils.GetLicenseCodeExpiryDate("RIQBOST", ComputerInformation.GetActivationCode(), code));
        Assert.Null(new License("RIQBOST") { LicenseCode = code }.ExpiryDate);
    }

    [Fact]
    public void A_folder_refuses_a_self_signed_licence_file_and_a_missing_folder()
    {
        // A GUID in the folder name keeps test runs from clashing.
        string dir = Path.Combine(Path.GetTempPath(), "licences-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string path = Path.Combine(dir, "self-made.xml");
            LicenseFileSerializer.Serialize(File(Environment.MachineName), path);
            var doc = new XmlDocument();
            doc.Load(path);
            // The file is signed with a newly made key, not the maker's, so verification must
            // fail.
            using (var key = RSA.Create(2048)) XMLSigning.SignXmlDocument(key, doc);
            doc.Save(path);

            // The maker's public key is not in the build: no file can be verified.
            Assert.ThrowsAny<Exception>(() => new LicenseFileCollection(dir));
            var empty = new LicenseFileCollection();
            Assert.ThrowsAny<Exception>(() => empty.AddLicenseFile(path));
            // The failed add leaves the collection with no valid license.
            Assert.False(empty.IsLicenseValid("RIQBOST"));
            // A folder that doesn't exist gives FileNotFoundException, not an empty collection.
            Assert.Throws<FileNotFoundException>(() => new LicenseFileCollection(Path.Combine(dir, "missing")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
