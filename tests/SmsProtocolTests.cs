using JallaTec.Services;
using Xunit;
using Kind = JallaTec.Services.SmsProtocol.MessageKind;

namespace JallaTec.Tests;

public class SmsProtocolTests
{
    [Fact]
    public void EachKindParsesBackWithItsCorrelationId()
    {
        Assert.Equal(Kind.Request, SmsProtocol.Parse(SmsProtocol.BuildRequest("Ann", "ab12")).Kind);
        Assert.Equal(Kind.SilentRequest, SmsProtocol.Parse(SmsProtocol.BuildSilentRequest("Ann", "ab12")).Kind);
        Assert.Equal(Kind.Denial, SmsProtocol.Parse(SmsProtocol.BuildDenyReply("ab12")).Kind);
        Assert.Equal(Kind.Sos, SmsProtocol.Parse(SmsProtocol.BuildSosRequest("Ann", "ab12")).Kind);
        var ack = SmsProtocol.Parse(SmsProtocol.BuildSosAck("ab12", 42));
        // The acknowledgement also carries the alarm duration, so kind, id and seconds are checked
        // together.
        Assert.Equal((Kind.SosAck, "ab12", 42), (ack.Kind, ack.CorrelationId, ack.AlarmDurationSeconds));
    }

    [Fact]
    public void LocationReplyCarriesCoordinatesAndFixTime()
    {
        // The fix time is built as UTC because the parsed value is compared to it for equality.
        var fix = new DateTime(2026, 5, 1, 12, 30, 0, DateTimeKind.Utc);
        var r = SmsProtocol.Parse(SmsProtocol.BuildLocationReply(59.913868, -10.752245, "cd34", fix));
        Assert.Equal((Kind.Location, "cd34"), (r.Kind, r.CorrelationId));
        Assert.Equal(59.913868, r.Latitude);
        Assert.Equal(-10.752245, r.Longitude);
        Assert.Equal(fix, r.GpsFixUtc);
        // A reply built without a fix time still parses, with GpsFixUtc left null.
        Assert.Null(SmsProtocol.Parse(SmsProtocol.BuildLocationReply(1.5, 2.5, "cd34")).GpsFixUtc);
    }

    /// <summary>
    /// Text holding a tag-like part whose id the parser rejects counts as ordinary text.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("See you at 5 [KZL-REQ:a!]")]
    public void UnrelatedOrMalformedTextIsUnrelated(string body)
        => Assert.Equal(Kind.Unrelated, SmsProtocol.Parse(body).Kind);
}
