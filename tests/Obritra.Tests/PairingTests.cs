using System.Buffers.Text;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Obritra.Windows.Core;

namespace Obritra.Tests;

public sealed class PairingTests
{
    private static readonly Guid PairingId = Guid.Parse("6f1c2a52-3d6e-4b7a-9a51-0c3f5e2d8b17");
    /// <summary>
    /// The 32 bytes 0 to 31 in unpadded base64url, 43 characters long.
    /// </summary>
    private static readonly string Receipt = Base64Url.EncodeToString(new byte[32].Select((_, i) => (byte)i).ToArray());

    /// <summary>
    /// An empty state argument sends the receiver's own local_state; any other value replaces it.
    /// </summary>
    private static async Task<HttpStatusCode> PostAsync(Uri verification, string origin, string state)
    {
        var fields = verification.Fragment[1..].Split('&').Select(field => field.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{fields["local_port"]}/obritra/pairing");
        request.Headers.Add("Origin", origin);
        request.Content = new StringContent(JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["pairing_id"] = fields["pairing"],
            ["approval_receipt"] = Receipt,
            ["local_state"] = state == "" ? fields["local_state"] : state
        }), Encoding.UTF8);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await http.SendAsync(request);
        return response.StatusCode;
    }

    [Fact]
    public async Task RefusedRequestsKeepListeningUntilTheApproval()
    {
        // The receiver takes the portal address with pairing and claim in its fragment and the id
        // that must match; its VerificationUri then carries the port and local_state that
        // PostAsync reads.
        using var receiver = new AgentPairingReceiver(
            new Uri($"https://app.example/device/connect#pairing={PairingId:D}&claim=abc"), PairingId);
        var accepted = new List<AgentPairingActivation>();
        var receiving = receiver.ReceiveAsync((activation, _) => { accepted.Add(activation); return Task.CompletedTask; },
            new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);

        // A foreign Origin gets 403 and a wrong 43-character state 400, and neither reaches the
        // callback or ends the listen; the correct post gets 204, hands over the one activation
        // and lets ReceiveAsync finish.
        Assert.Equal(HttpStatusCode.Forbidden, await PostAsync(receiver.VerificationUri, "https://evil.example", ""));
        Assert.Equal(HttpStatusCode.BadRequest, await PostAsync(receiver.VerificationUri, "https://app.example", new string('!', 43)));
        Assert.Empty(accepted);
        Assert.Equal(HttpStatusCode.NoContent, await PostAsync(receiver.VerificationUri, "https://app.example", ""));
        await receiving;
        Assert.Equal(new AgentPairingActivation(PairingId, Receipt), Assert.Single(accepted));
    }

    /// <summary>
    /// Refused at construction with InvalidDataException: a query before the fragment, another
    /// host, an empty claim and an extra fragment field.
    /// </summary>
    [Theory]
    [InlineData("https://app.example/device/connect?x=1#pairing={0}&claim=abc")]
    [InlineData("https://other.example/device/connect#pairing={0}&claim=abc")]
    [InlineData("https://app.example/device/connect#pairing={0}&claim=")]
    [InlineData("https://app.example/device/connect#pairing={0}&claim=abc&extra=1")]
    public void ReceiverRefusesOtherAddresses(string address)
    {
        Assert.Throws<InvalidDataException>(() => new AgentPairingReceiver(new Uri(string.Format(address, PairingId)), PairingId));
    }

    [Fact]
    public void AgentLinkCarriesTheApproval()
    {
        // The link carries pairing_id in lowercase D form and the receipt.
        Assert.True(AgentPairingActivation.TryParse(
            new Uri($"obritra-agent://pairing/complete?pairing_id={PairingId:D}&receipt={Receipt}"), out var activation));
        Assert.Equal(new AgentPairingActivation(PairingId, Receipt), activation);
    }

    /// <summary>
    /// Refused: an extra field, a fragment, user info, another path or scheme, an uppercase or
    /// all-zero id, a receipt one character too long, and a different 43-character receipt.
    /// </summary>
    [Theory]
    [InlineData("obritra-agent://pairing/complete?pairing_id={0}&receipt={1}&x=1")]
    [InlineData("obritra-agent://pairing/complete?pairing_id={0}&receipt={1}#f")]
    [InlineData("obritra-agent://user@pairing/complete?pairing_id={0}&receipt={1}")]
    [InlineData("obritra-agent://pairing/begin?pairing_id={0}&receipt={1}")]
    [InlineData("obritra://pairing/complete?pairing_id={0}&receipt={1}")]
    [InlineData("obritra-agent://pairing/complete?pairing_id=6F1C2A52-3D6E-4B7A-9A51-0C3F5E2D8B17&receipt={1}")]
    [InlineData("obritra-agent://pairing/complete?pairing_id=00000000-0000-0000-0000-000000000000&receipt={1}")]
    [InlineData("obritra-agent://pairing/complete?pairing_id={0}&receipt={1}A")]
    [InlineData("obritra-agent://pairing/complete?pairing_id={0}&receipt=AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh_")]
    public void AgentLinkRefusesAnythingElse(string link)
    {
        Assert.False(AgentPairingActivation.TryParse(new Uri(string.Format(link, PairingId.ToString("D"), Receipt)), out var activation));
        // A refused link also leaves the out value null.
        Assert.Null(activation);
    }
}
