namespace Obritra.Windows.Core;

/// <summary>
/// A browser approval for one pairing: the pairing id and the 43-character base64url receipt.
/// </summary>
public sealed record AgentPairingActivation(Guid PairingId, string Receipt)
{
    /// <summary>
    /// Accepts only obritra-agent://pairing/complete?pairing_id=&lt;id&gt;&amp;receipt=&lt;receipt&gt;,
    /// with no user info or fragment, the id in lowercase "D" form and not empty, and the receipt
    /// in its canonical spelling.
    /// </summary>
    public static bool TryParse(Uri? uri, out AgentPairingActivation? activation)
    {
        activation = null;
        if (uri is null || !uri.IsAbsoluteUri ||
            !uri.Scheme.Equals("obritra-agent", StringComparison.Ordinal) ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment) ||
            !uri.Host.Equals("pairing", StringComparison.Ordinal) ||
            !uri.AbsolutePath.Equals("/complete", StringComparison.Ordinal) ||
            !ObritraActivation.TryParseQuery(uri.Query, out var values) || values.Count != 2 ||
            !values.TryGetValue("pairing_id", out var textId) ||
            !values.TryGetValue("receipt", out var receipt))
            return false;
        if (!string.Equals(textId, textId.ToLowerInvariant(), StringComparison.Ordinal) ||
            !Guid.TryParseExact(textId, "D", out var pairingId) || pairingId == Guid.Empty ||
            !AgentPairingReceiver.IsSecret(receipt, out _))
            return false;
        activation = new AgentPairingActivation(pairingId, receipt);
        return true;
    }
}
