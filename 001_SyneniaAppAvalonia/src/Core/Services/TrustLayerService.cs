using System.Net.Http.Json;
using System.Security.Cryptography;

namespace Synenia.App.Core.Services;

/// <summary>Seals PDFs through the trust layer's outside authorities: "timestamp" at the timestamp authority, "qes_on_demand"
/// and "qes_mab" at the signature authority. Only the file's SHA-256 leaves the machine; the receipt is kept next to the PDF.
/// The authorities' address is the "SwissTrustLayer:BaseUrl" setting.</summary>
public class TrustLayerService
{
    private readonly ConfigurationService _config;

    public TrustLayerService(ConfigurationService config) => _config = config;

    /// <summary>Where a PDF's receipt for a mode is written: "name.pdf.timestamp.json" or "name.pdf.sign.json".</summary>
    public static string ReceiptPath(string pdfPath, string mode) => $"{pdfPath}.{(mode == "timestamp" ? "timestamp" : "sign")}.json";

    public static bool IsTimestamped(string pdfPath) => File.Exists(ReceiptPath(pdfPath, "timestamp"));

    public async Task<(bool Ok, string Message)> SealFileAsync(string pdfPath, string mode, CancellationToken ct = default)
    {
        var baseUrl = _config.GetSetting("SwissTrustLayer:BaseUrl");
        if (string.IsNullOrWhiteSpace(baseUrl)) return (false, "SwissTrustLayer:BaseUrl is not set");
        try
        {
            await using var stream = File.OpenRead(pdfPath);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
            using var http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/") };
            using var response = await http.PostAsJsonAsync(mode == "timestamp" ? "timestamp" : "sign", new { sha256 = hash, mode }, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode) return (false, body);
            var receipt = ReceiptPath(pdfPath, mode);
            await File.WriteAllTextAsync(receipt, body, ct);
            return (true, Path.GetFileName(receipt));
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            return (false, ex.Message);
        }
    }
}
