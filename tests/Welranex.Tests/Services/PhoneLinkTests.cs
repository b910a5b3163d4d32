using Welranex;

namespace Welranex.Tests.Services;

public class PhoneLinkTests
{
    [Theory]
    [InlineData("tel:+1-555-123-4567;ext=89", "+15551234567", "89")]
    [InlineData("sip:+15551234@pbx.example.com;transport=tls", "+15551234", null)]
    [InlineData("SIPS:1001@pbx.example.com", "1001", null)]
    [InlineData("callto://+44 (20) 7946.0000", "+442079460000", null)]
    [InlineData(" 1-800-FLOWERS ", "18003569377", null)]
    [InlineData("tel:555-0100;bogus;phone-context=+1", "+15550100", null)]
    [InlineData("tel:5550100;phone-context=example.com", "5550100", null)]
    [InlineData("%252B15551234", "+15551234", null)]
    [InlineData("tel:12345678901234567890123456789012", "12345678901234567890123456789012", null)]
    public void ParsesDialableLinks(string raw, string number, string? extension) =>
        Assert.Equal(new PhoneLinkTarget(number, extension), PhoneLink.Parse(raw));

    [Theory]
    [InlineData("   ")]
    [InlineData("sip:alice@example.com")]
    [InlineData("tel:1+2")]
    [InlineData("tel:555!1")]
    [InlineData("tel:+")]
    [InlineData("tel:123456789012345678901234567890123")]
    public void RejectsUndialableLinks(string raw) => Assert.Null(PhoneLink.Parse(raw));
}
