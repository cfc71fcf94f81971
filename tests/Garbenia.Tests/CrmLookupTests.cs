using Garbenia.Services;

namespace Garbenia.Tests;

public sealed class CrmLookupTests
{
    [Theory]
    [InlineData("https://crm.example/find?phone={phone}&src=phone", "+1 555", "https://crm.example/find?phone=%2B1%20555&src=phone")]
    [InlineData("https://crm.example/people/", "4155550100", "https://crm.example/people/4155550100")]
    public void PutsTheEscapedNumberIntoTheLink(string template, string number, string expected) =>
        Assert.Equal(expected, CrmLookup.Build(template, number)?.AbsoluteUri);

    [Theory]
    [InlineData("http://crm.example/find?phone={phone}", "4155550100")]
    [InlineData("https://agent:secret@crm.example/find?phone={phone}", "4155550100")]
    [InlineData("https://crm.example", "4155550100")]
    public void GivesNoLinkWithoutASafeHttpsTarget(string template, string number) =>
        Assert.Null(CrmLookup.Build(template, number));

    [Fact]
    public void NoNumberCanChangeHostPortOrCredentials()
    {
        string[] templates = ["https://crm.example", "https://crm.example/", "https://crm.example:8443/{phone}",
            "https://crm.example{phone}/x", "https://crm.example/find?q={phone}", "https://crm.example/#{phone}"];
        string[] numbers = ["@evil.example", "/../x", ":8443", "#x", ".evil.example", "%40evil.example", "\\\\evil.example", "user:pw@evil.example"];
        foreach (var template in templates)
        {
            var expected = new Uri(template.Replace("{phone}", ""));
            foreach (var number in numbers)
            {
                if (CrmLookup.Build(template, number) is not { } link) continue;
                Assert.Equal(("https", expected.Host, expected.Port, ""), (link.Scheme, link.Host, link.Port, link.UserInfo));
            }
        }
    }
}
