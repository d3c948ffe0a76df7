using System.Xml.Linq;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace Server.Tests;

/// <summary>
/// The key files' AES key is process-wide and set by each start, so these tests run alone.
/// </summary>
[CollectionDefinition(nameof(DataProtectionTests), DisableParallelization = true)]
[Collection(nameof(DataProtectionTests))]
public class DataProtectionTests
{
    /// <summary>
    /// Protect and Unprotect must use the same purpose string, or Unprotect fails.
    /// </summary>
    private static IDataProtector Protector(IServiceProvider services) =>
        services.GetRequiredService<IDataProtectionProvider>().CreateProtector("test");

    [Fact]
    public void KeysAreReadAfterARestartAndGarbageIsDeleted()
    {
        using var factory = new ServerFactory();
        var keys = Path.Combine(factory.DataDir, "dp-keys");
        string protectedValue;
        // The first host is disposed before the restart, so the second host has to read the key
        // from disk.
        using (var run = factory.WithWebHostBuilder(_ => { }))
            protectedValue = Protector(run.Services).Protect("value");
        var key = Assert.Single(Directory.GetFiles(keys, "*.xml"));
        // The key is not stored as plain XML, so the file contains no "<key" text.
        Assert.DoesNotContain("<key", File.ReadAllText(key));
        // A file that is not a key, which the restart should delete.
        File.WriteAllText(Path.Combine(keys, "garbage.xml"), "not a key");

        using var restarted = factory.WithWebHostBuilder(_ => { });
        Assert.Equal("value", Protector(restarted.Services).Unprotect(protectedValue));
        // Only the original key file is left.
        Assert.Equal([key], Directory.GetFiles(keys, "*.xml"));
    }

    [Fact]
    public void BadFriendlyNameIsRefused()
    {
        using var factory = new ServerFactory();
        // A friendly name with a path segment must be refused rather than written outside the key
        // folder.
        Assert.Throws<InvalidOperationException>(() => factory.Resolve<FileXmlRepository>().StoreElement(new XElement("key"), "../key"));
    }
}
