namespace JallaTec.Messages;

/// <summary>Sent by the Android side when an SOS alarm starts sounding, so the home screen offers its stop.</summary>
public sealed record SosAlarmMessage(string FromName, string FromNumber, string CorrelationId);
