// Stand-in, not the real program: the web portal's part of a pairing. Given the verification
// address that the Agent opened in the browser, it reads pairing, local_port and local_state from
// the fragment and POSTs the approval to the Agent's loopback receiver, as the portal page would.
using System.Buffers.Text;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Obritra.Stubs;

internal static class PortalApproval
{
    public static async Task<int> RunAsync(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Fragment.Length < 2)
        {
            Console.Error.WriteLine("approve: the verification address has no fragment.");
            return 2;
        }
        var fields = uri.Fragment[1..].Split('&').Select(field => field.Split('=', 2))
            .Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1]));
        if (!fields.TryGetValue("pairing", out var pairing) || !fields.TryGetValue("local_port", out var port) ||
            !fields.TryGetValue("local_state", out var state))
        {
            Console.Error.WriteLine("approve: pairing, local_port and local_state are required.");
            return 2;
        }
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["pairing_id"] = pairing,
            ["approval_receipt"] = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)),
            ["local_state"] = state,
        });
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{port}/obritra/pairing");
        request.Headers.Add("Origin", "https://app.example");
        request.Content = new StringContent(body, Encoding.UTF8);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await http.SendAsync(request);
        Console.WriteLine($"approve: the Agent answered {(int)response.StatusCode} {response.ReasonPhrase}");
        return response.StatusCode == System.Net.HttpStatusCode.NoContent ? 0 : 1;
    }
}
