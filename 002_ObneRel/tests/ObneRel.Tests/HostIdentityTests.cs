/*
 * Checks HostIdentity against a temporary INI file and plain strings: Read must take the Host
 * section's NameBase64 key and fall back to Default on a value that is not base64, while Validate
 * rejects blank, over-long or multi-line names.
 */
using static ObneRel.Tests.Worker;

namespace ObneRel.Tests;

public class HostIdentityTests
{
    [Fact]
    public void ReadDecodesTheStoredNameAndFallsBackOnACorruptValue()
    {
        var folder = TemporaryFolder();
        var ini = Path.Combine(folder, "Hammerwatch-Cycle-Bot.ini");
        // The same key sits first under Other, so getting the expected name shows that Read goes
        // by section.
        File.WriteAllText(ini, "[Other]\nNameBase64=eA==\n[Host]\nNameBase64=" + Convert.ToBase64String("Quest Host"u8) + "\n");
        Assert.Equal("Quest Host", HostIdentity.Read(folder));
        File.WriteAllText(ini, "[Host]\nNameBase64=not base64!\n");
        Assert.Equal(HostIdentity.Default, HostIdentity.Read(folder));
    }

    [Fact]
    public void ValidateRejectsBadNamesAndNormalizeFoldsCaseAndSpace()
    {
        Assert.Throws<ArgumentException>(() => HostIdentity.Validate("   "));
        Assert.Throws<ArgumentException>(() => HostIdentity.Validate(new string('a', 65)));
        Assert.Throws<ArgumentException>(() => HostIdentity.Validate("Quest\nHost"));
        Assert.Equal("quest host", HostIdentity.Normalize(" Quest\tHost "));
    }
}
