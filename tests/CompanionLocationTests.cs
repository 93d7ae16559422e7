/*
 * Tests CompanionLocation as a started program under an empty HOME and through Select, whose
 * failures carry their code in the Data of an InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class CompanionLocationTests
{
    [Fact]
    public void WithoutAnInstallMainWritesTheErrorJsonAndExits1()
    {
        string home = Programs.Temp();
        var result = Programs.Run("CompanionLocation", "", home);
        Assert.Equal(1, result.Code);
        Assert.Equal("", result.Text);
        // With no install found, the default mode writes the failure as JSON to stderr and nothing
        // to stdout.
        Assert.Equal("{\"stage\":\"lookup-installed\",\"code\":\"NO_INSTALL\",\"version\":null}", result.Error);
        // Other modes give no reason.
        result = Programs.Run("CompanionLocation", "--wizard", home);
        Assert.Equal(1, result.Code);
        Assert.Equal("", result.Error);
    }

    static HashSet<string> Set(params string[] paths) { return new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase); }

    static string Code(HashSet<string> running, HashSet<string> installed)
    {
        // Returns the code Select attaches; Assert.Throws fails the test if Select returns
        // normally.
        return (string)Assert.Throws<InvalidDataException>(() => CompanionLocation.Select(running, installed)).Data["code"];
    }

    [Fact]
    public void SelectNamesTheFactThatFails()
    {
        Assert.Equal("NO_INSTALL", Code(Set(), Set()));
        Assert.Equal("MULTIPLE_INSTALLS", Code(Set(), Set(@"C:\A", @"D:\B")));
        // A running copy wins over the records, and it must be on a drive letter.
        Assert.Equal("INVALID_LOCATION", Code(Set("/opt/companion/直播伴侣.exe"), Set(@"C:\A", @"D:\B")));
    }
}
