using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using App.Resources;

namespace Launcher;

// Автообновление программы: манифест на сервере описывает текущую версию программы,
// программа скачивает новый exe, проверяет его контрольную сумму из манифеста и
// заменяет запущенный exe на новый - на ходу, без переустановки.
internal static class ManifestUpdater {
  // Адрес манифеста на сервере по умолчанию.
  public const string DefaultManifestUrl = "https://updates.example/downloads/manifest.json";

  // Один клиент на манифест и на все загрузки exe - файл может быть большим,
  // поэтому таймаут щедрый.
  static readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromMinutes(10) };

  /// <summary>
  /// Case-insensitive binding lets "fileUrl" and "FileUrl" both fill the same property.
  /// </summary>
  static readonly JsonSerializerOptions jsonOptions = new() { PropertyNameCaseInsensitive = true };

  // Адрес манифеста. Приоритет у адреса из командной строки, затем у адреса из настроек.
  // Если оба пусты - используется адрес по умолчанию.
  public static string ResolveManifestUrl(string cliOverride) {
    if(!string.IsNullOrWhiteSpace(cliOverride)) {
      return cliOverride;
    }
    var configuredUrl = SettingsStore.Load().UpdateManifestUrl;
    if(string.IsNullOrWhiteSpace(configuredUrl)) {
      return StringTable.GetString239();
    }

    return configuredUrl;
  }

  // SHA-256 запущенного exe (для сравнения с контрольной суммой из манифеста).
  public static string GetExecutableHash() => ComputeFileHash(Application.ExecutablePath);

  // GET манифеста - описание последней версии. Возвращает null, если в манифесте
  // нет адреса файла или контрольной суммы.
  public static async Task<ReleaseInfo?> FetchManifestAsync(string manifestUrl, CancellationToken cancellationToken = default) {
    // The timestamp in seconds changes the manifest URL on each fetch a second or more apart, so
    // repeated checks do not ask for the same URL.
    var url = AppendQueryParameter(manifestUrl, StringTable.GetString389(), DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
    var release = JsonSerializer.Deserialize<ReleaseInfo>(await httpClient.GetStringAsync(url, cancellationToken), jsonOptions);
    if(release == null || string.IsNullOrWhiteSpace(release.FileUrl) || string.IsNullOrWhiteSpace(release.Sha256)) {
      Logger.Log(StringTable.GetString418());
      return null;
    }

    return release;
  }

  // Качает exe новой версии в подпапку данных программы, проверяет SHA-256 и
  // возвращает путь к скачанному файлу. null - если проверка не удалась
  // (файл с неверной суммой удаляется, чтобы повторная попытка начиналась с чистого места).
  public static async Task<string?> DownloadReleaseAsync(string baseUrl, ReleaseInfo release, CancellationToken cancellationToken = default) {
    // The first 12 characters of the hash tie the download URL to this release. A checksum shorter
    // than 12 characters throws here. A relative FileUrl is resolved against baseUrl.
    var url = AppendQueryParameter(new Uri(new Uri(baseUrl), release.FileUrl).ToString(), StringTable.GetString374(), release.Sha256[..12]);
    var directory = Path.Combine(SettingsStore.DataDirectory, StringTable.GetString202());
    Directory.CreateDirectory(directory);
    var filePath = Path.Combine(directory, StringTable.GetString416());
    // ResponseHeadersRead streams the body straight to disk, so a large exe is never held whole in
    // memory.
    using(var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
    {
      // A failed status throws before the file is opened, so an earlier download is not truncated.
      response.EnsureSuccessStatusCode();
      // File.Create truncates any file left from a previous attempt.
      using var fileStream = File.Create(filePath);
      await response.Content.CopyToAsync(fileStream, cancellationToken);
    }

    var actualHash = ComputeFileHash(filePath);
    // ComputeFileHash yields lowercase hex, so case is ignored and the manifest value is trimmed.
    if(!actualHash.Equals(release.Sha256.Trim(), StringComparison.OrdinalIgnoreCase)) {
      Logger.Log(StringTable.GetString417() + release.Sha256 + StringTable.GetString381() + actualHash);
      try { File.Delete(filePath); } catch { }
      return null;
    }

    return filePath;
  }

  // Самозамена запущенного exe на свежескачанный: сначала копирует новый файл рядом,
  // затем переименовывает запущенный exe в резервный (запущенный файл переименовать можно)
  // и переименовывает копию на место exe. После этого запускает новый процесс и возвращает
  // true (вызывающий код затем завершает текущий). false - ошибка (временная копия убирается).
  public static bool ApplyUpdate(string newFilePath) {
    string exePath = Application.ExecutablePath;
    var directory = Path.GetDirectoryName(exePath);
    if(string.IsNullOrEmpty(directory)) {
      return false;
    }

    var tempPath = Path.Combine(directory, Path.GetFileName(exePath) + StringTable.GetString240());
    var backupPath = exePath + StringTable.GetString241();

    try {
      // Резервный файл от прошлого обновления мог не удалиться - убираем заранее.
      try { if(File.Exists(backupPath)) { File.Delete(backupPath); } } catch { }
      // Сначала копируем новый файл рядом - при отказе запущенный exe ещё не тронут.
      File.Copy(newFilePath, tempPath, true);
      // Overwrite covers a backup that could not be deleted above.
      File.Move(exePath, backupPath, true);
      try { File.Move(tempPath, exePath); } catch {
        // Не вышло переименовать копию - возвращаем резервный файл на место.
        File.Move(backupPath, exePath);
        // Rethrowing lets the outer catch log the error and remove the temporary copy.
        throw;
      }

      // exePath now holds the new file, so this starts the updated version.
      Process.Start(new ProcessStartInfo(exePath) { UseShellExecute = true, WorkingDirectory = directory });
      Logger.Log(StringTable.GetString242() + newFilePath);
      return true;
    } catch(Exception error) {
      Logger.Log(StringTable.GetString243(), error);
      try {
        // Уборка оставшейся временной копии.
        if(File.Exists(tempPath)) {
          File.Delete(tempPath);
        }
      } catch { }
      return false;
    }
  }

  // Удаляет резервный exe, оставшийся от прошлого обновления. Файл может быть ещё
  // заблокирован, поэтому попытки повторяются в фоне.
  public static void CleanupStaleExecutable() {
    var oldFilePath = Application.ExecutablePath + StringTable.GetString241();
    if(!File.Exists(oldFilePath)) {
      return;
    }

    // This is fire-and-forget: the method returns at once, and delete errors are swallowed until
    // the attempts run out.
    _ = Task.Run(async () => {
      // 40 попыток по 500 мс - ожидание до 20 с.
      for(int attempt = 0; attempt < 40; attempt++) {
        try {
          File.Delete(oldFilePath);
          return;
        } catch {
          await Task.Delay(500);
        }
      }
    });
  }

  // SHA-256 файла в lowercase-hex для сравнения с контрольной суммой из манифеста.
  static string ComputeFileHash(string filePath) {
    using var stream = File.OpenRead(filePath);
    // 32 hash bytes give 64 hex characters. ToHexString returns uppercase, hence the lowercasing.
    return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
  }

  // Добавляет к URL параметр запроса: вопросительный знак или амперсанд -
  // в зависимости от того, есть ли уже другие параметры в строке запроса.
  static string AppendQueryParameter(string url, string name, string value) => url + (url.Contains('?') ? StringTable.GetString19() : StringTable.GetString18()) + name + StringTable.GetString151() + Uri.EscapeDataString(value);
}
