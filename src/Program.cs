/*
 * Reads launcher-settings.json from the executable's folder, optionally brings local files in line
 * with an HTTPS update manifest, then starts the game executable. A manifest file is skipped when
 * its local SHA-256 already matches. Otherwise it is downloaded to a ".download" file, checked and
 * moved over the destination. An update failure is only printed, and the local copy is launched
 * anyway. A settings or launch failure prints an error, waits for Enter and returns 1.
 */
using System.Security.Cryptography;
using System.Text.Json;

var root = AppContext.BaseDirectory;
var settingsPath = Path.Combine(root, "launcher-settings.json");
try
{
    if (!File.Exists(settingsPath)) throw new FileNotFoundException("Configuration absente: " + settingsPath);
    var jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    // A JSON body of literal null deserializes to null and becomes InvalidDataException.
    var settings = JsonSerializer.Deserialize<LauncherSettings>(await File.ReadAllTextAsync(settingsPath), jsonOptions) ?? throw new InvalidDataException("Configuration launcher invalide.");
    Console.Title = "Velrivel Launcher";
    Console.WriteLine("Velrivel - Launcher public");

    if (!string.IsNullOrWhiteSpace(settings.ManifestUrl))
    {
        try
        {
            // A relative or non-HTTPS URL throws into the catch below, so the local version still
            // launches.
            if (!Uri.TryCreate(settings.ManifestUrl, UriKind.Absolute, out var manifestUri) || manifestUri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("ManifestUrl doit utiliser HTTPS.");
            // This ten-minute timeout applies to the manifest request and to every file download.
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            Console.WriteLine("Verification des mises a jour...");
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(await http.GetStringAsync(manifestUri), jsonOptions) ?? throw new InvalidDataException("Manifeste invalide.");
            foreach (var file in manifest.Files)
            {
                var destination = SafeCombine(root, file.Path);
                // Case is ignored because Convert.ToHexString yields uppercase hex while the
                // manifest may use lowercase.
                if (File.Exists(destination) && Sha256(destination).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) continue;
                if (!Uri.TryCreate(file.Url, UriKind.Absolute, out var fileUri) || fileUri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("URL HTTPS invalide pour " + file.Path + ".");
                Console.WriteLine("Mise a jour: " + file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                var temporary = destination + ".download";
                // The streams close when this statement ends, so the hash below reads a complete,
                // unlocked file.
                await using (var source = await http.GetStreamAsync(fileUri)) await using (var output = File.Create(temporary)) await source.CopyToAsync(output);
                // A download that fails the check is deleted, and the existing destination file is
                // left as it was.
                if (!Sha256(temporary).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) { File.Delete(temporary); throw new InvalidDataException("Controle SHA-256 refuse pour " + file.Path + "."); }
                File.Move(temporary, destination, overwrite: true);
            }
            Console.WriteLine("Version disponible: " + manifest.Version);
        }
        catch (Exception exception) { Console.WriteLine("Mise a jour indisponible (" + exception.Message + "); lancement de la version locale."); }
    }
    else Console.WriteLine("Mise a jour distante non configuree; lancement local.");

    var game = SafeCombine(root, settings.GameExecutable);
    if (!File.Exists(game)) throw new FileNotFoundException("Client Wax introuvable: " + game);
    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(game) { WorkingDirectory = Path.GetDirectoryName(game)!, UseShellExecute = true });
}
catch (Exception exception)
{
    Console.Error.WriteLine("ERREUR: " + exception.Message);
    // Waiting for Enter keeps the console open so the error stays readable.
    Console.WriteLine("Appuyez sur Entree pour fermer."); Console.ReadLine(); return 1;
}
return 0;

static string SafeCombine(string root, string relative)
{
    // The trailing separator stops a sibling such as "C:\GameX" from passing the prefix check for
    // "C:\Game". "..\Other\a.exe" resolves to "C:\Other\a.exe", which lacks the prefix and is
    // rejected.
    var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    var full = Path.GetFullPath(Path.Combine(rootFull, relative));
    if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Chemin interdit: " + relative);
    return full;
}
// Returns the digest as 64 uppercase hex characters.
static string Sha256(string path) { using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)); }
internal sealed record LauncherSettings(string ManifestUrl, string GameExecutable);
internal sealed record UpdateManifest(string Version, UpdateFile[] Files);
internal sealed record UpdateFile(string Path, string Url, string Sha256);
