/*
 * Fetches, verifies and caches the server's CAD asset catalog, and moves project drawings to and
 * from the server. A manifest must pass the digest, signature (or unsigned-internal allowance) and
 * validity-window checks before it is saved as manifest.json under the cache root, and the same
 * checks run again whenever the cache is parsed. Asset packages and previews are downloaded on
 * demand into per-asset folders, size-capped, hash-checked and moved into place, with one
 * process-wide semaphore per target path. Pushes send a local commit as multipart form data, and
 * pulls read the approved drawing in bounded memory and check its headers.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dorvarix.Cad.Core;

namespace Dorvarix.Cad.Catalog;

/// <summary>
/// 서버의 CAD 자산 카탈로그와 통합된 프로젝트 API를 다룬다.
/// </summary>
public sealed class CadApiClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching, so server JSON
    /// binds to the PascalCase response records.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// These are static, so two client instances that share a cache root also share one gate per
    /// file. Keys ignore case, so paths that differ only in letter case use the same gate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> PackageLocks = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> PreviewLocks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// 2 MiB, or 2,097,152 bytes, is the largest preview accepted from the network or from the
    /// cache.
    /// </summary>
    private const int MaxPreviewBytes = 2 * 1024 * 1024;
    /// <summary>
    /// 50 MiB, or 52,428,800 bytes, is the cap on a pulled canonical drawing held in memory.
    /// </summary>
    private const int MaxCanonicalCadBytes = 50 * 1024 * 1024;
    private readonly string _cacheRoot;
    private readonly bool _allowUnsignedInternalCatalog;
    private HttpClient _httpClient;
    /// <summary>
    /// When this is blank, only a manifest that the verifier reports as internal and online-only is
    /// accepted, and only if _allowUnsignedInternalCatalog is set.
    /// </summary>
    private string? _catalogPublicKeyPem;

    public CadApiClient(
        HttpClient httpClient,
        string? catalogPublicKeyPem = null,
        string? cacheRoot = null,
        bool allowUnsignedInternalCatalog = false)
    {
        _httpClient = httpClient;
        _catalogPublicKeyPem = catalogPublicKeyPem;
        _allowUnsignedInternalCatalog = allowUnsignedInternalCatalog;
        // The default root is LocalApplicationData/DORVARIX/CAD/catalog. The layout below it is
        // manifest.json, then assets/<assetId>/<version>.zip and
        // assets/<assetId>/<version>.preview.png.
        _cacheRoot = cacheRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORVARIX", "CAD", "catalog");
    }

    public async Task<IReadOnlyList<AssetDefinition>> LoadCatalogAsync(string accessToken, string locale, CancellationToken cancellationToken)
    {
        using var request = CreateAuthorizedRequest(HttpMethod.Get, "/api/v1/cad/catalog/manifest", accessToken);
        // Only two languages are requested. "ko-KR" maps to ko, and any other locale, such as
        // "fr-FR", maps to en.
        request.Headers.AcceptLanguage.ParseAdd(locale.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? "ko" : "en");
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        // Verification order is digest, then signature, then validity window, and each failure
        // throws with the verifier's reason appended.
        if (!CatalogManifestVerifier.VerifyDigest(raw, out var failure)) throw new InvalidDataException("카탈로그 무결성을 확인하지 못했습니다: " + failure);
        if (string.IsNullOrWhiteSpace(_catalogPublicKeyPem))
        {
            if (!_allowUnsignedInternalCatalog || !CatalogManifestVerifier.IsInternalOnlineOnlyCatalog(raw))
                throw new InvalidDataException("카탈로그 서명을 확인하지 못했습니다: catalog_public_key_missing");
        }
        else if (!CatalogManifestVerifier.VerifySignature(raw, _catalogPublicKeyPem, out failure)) throw new InvalidDataException("카탈로그 서명을 확인하지 못했습니다: " + failure);
        if (!CatalogManifestVerifier.VerifyValidityWindow(raw, DateTimeOffset.UtcNow, out failure)) throw new InvalidDataException("카탈로그 유효기간을 확인하지 못했습니다: " + failure);
        // The raw text is saved only after all three checks pass. ParseCatalog then repeats them
        // and checks the schema, and that schema check runs after the file is written.
        var cached = CatalogCachePath();
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        await File.WriteAllTextAsync(cached, raw, cancellationToken);
        return ParseCatalog(raw, _catalogPublicKeyPem, _allowUnsignedInternalCatalog);
    }

    public async Task<IReadOnlyList<ProjectSummary>> LoadProjectsAsync(string accessToken, CancellationToken cancellationToken)
    {
        // The request is built by hand here, with the same Bearer header that
        // CreateAuthorizedRequest would add.
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/cad/projects");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var parsed = JsonSerializer.Deserialize<ProjectListResponse>(await response.Content.ReadAsStringAsync(cancellationToken), JsonOptions)
            ?? throw new InvalidDataException("프로젝트 목록 응답이 비어 있습니다.");
        // UpdatedAt is parsed with the invariant culture, so a value the parser can't read throws
        // and fails the whole list.
        return parsed.Items.Select(item => new ProjectSummary(
            item.ProjectId,
            item.Name,
            item.SpaceType,
            item.Status,
            DateTimeOffset.Parse(item.UpdatedAt, CultureInfo.InvariantCulture),
            item.CadExport.ManifestPath,
            item.CadExport.DxfPath,
            item.CadExport.RevisionId,
            item.CadExport.RevisionLabel,
            item.CadExport.OpsRevisionId,
            item.CadExport.OpsDocVersion,
            item.CadExport.Available,
            item.CadExport.UnavailableReason
        )).ToArray();
    }

    /// <summary>
    /// The cache is fully re-verified, including the validity window against the current time, so a
    /// manifest that has expired since it was downloaded throws instead of loading.
    /// </summary>
    public async Task<IReadOnlyList<AssetDefinition>> LoadCachedCatalogAsync(CancellationToken cancellationToken)
    {
        var cached = CatalogCachePath();
        if (!File.Exists(cached)) throw new FileNotFoundException("검증된 로컬 카탈로그가 없습니다.");
        return ParseCatalog(await File.ReadAllTextAsync(cached, cancellationToken), _catalogPublicKeyPem, _allowUnsignedInternalCatalog);
    }

    /// <summary>
    /// The path is relative, so the HttpClient needs a BaseAddress. The caller owns the returned
    /// message and disposes it.
    /// </summary>
    public HttpRequestMessage CreateAuthorizedRequest(HttpMethod method, string path, string accessToken)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }

    public async Task<CadPushResult> PushCadCommitAsync(
        ProjectSummary project,
        CadLocalCommitSummary commit,
        string drawingPath,
        string opsSnapshotPath,
        string accessToken,
        CancellationToken cancellationToken)
    {
        // A commit without a snapshot digest or a base document version can't be pushed, because
        // both are sent to the server.
        if (string.IsNullOrWhiteSpace(commit.OpsSnapshotDigest) || !commit.BaseOpsDocVersion.HasValue)
            throw new InvalidDataException("4.Ops 의미 스냅샷 정보가 없는 이전 형식의 커밋입니다.");
        if (!File.Exists(opsSnapshotPath))
            throw new FileNotFoundException("4.Ops 의미 스냅샷 파일이 없습니다.", opsSnapshotPath);
        var snapshotBytes = await File.ReadAllBytesAsync(opsSnapshotPath, cancellationToken);
        // The accepted range is 1 byte to 10 MiB (10,485,760 bytes), and an empty snapshot is
        // rejected as well.
        if (snapshotBytes.Length is <= 0 or > 10 * 1024 * 1024)
            throw new InvalidDataException("4.Ops 의미 스냅샷의 크기가 안전 범위를 벗어났습니다.");
        // The lowercase hex digest is compared ordinally, so the digest stored in the commit must
        // also be lowercase hex to match.
        var snapshotDigest = Convert.ToHexString(SHA256.HashData(snapshotBytes)).ToLowerInvariant();
        if (!string.Equals(snapshotDigest, commit.OpsSnapshotDigest, StringComparison.Ordinal))
            throw new InvalidDataException("4.Ops 의미 스냅샷의 무결성 값이 로컬 커밋과 일치하지 않습니다.");
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(commit.LocalCommitId), "local_commit_id");
        form.Add(new StringContent(commit.ParentRevisionId), "parent_revision_id");
        form.Add(new StringContent(commit.Message, Encoding.UTF8), "message");
        form.Add(new StringContent(commit.ContentDigest), "content_digest");
        form.Add(new StringContent(snapshotDigest), "ops_snapshot_digest");
        if (!string.IsNullOrWhiteSpace(commit.BaseOpsRevisionId))
            form.Add(new StringContent(commit.BaseOpsRevisionId), "base_ops_revision_id");
        // The value is formatted with the invariant culture, so the server always receives plain
        // digits.
        form.Add(new StringContent(commit.BaseOpsDocVersion.Value.ToString(CultureInfo.InvariantCulture)), "base_ops_doc_version");
        // This uses default serializer options, not JsonOptions, so the snake_case names of the
        // anonymous type are sent exactly as written.
        form.Add(new StringContent(JsonSerializer.Serialize(new
        {
            wall_segment_count = commit.WallSegmentCount,
            hosted_opening_count = commit.HostedOpeningCount,
            managed_free_block_count = commit.ManagedFreeBlockCount,
            managed_block_count = commit.ManagedBlockCount
        }), Encoding.UTF8), "summary_json");
        using var snapshot = new ByteArrayContent(snapshotBytes);
        snapshot.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        form.Add(snapshot, "ops_snapshot", "ops-snapshot.json");
        // The drawing is streamed rather than loaded. FileShare.Read lets other readers open the
        // file during the upload.
        await using var stream = new FileStream(drawingPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var file = new StreamContent(stream);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/dxf");
        form.Add(file, "drawing", "drawing.dxf");
        using var request = CreateAuthorizedRequest(HttpMethod.Post, $"/api/v1/cad/projects/{Uri.EscapeDataString(project.ProjectId)}/commits/push", accessToken);
        request.Content = form;
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // The body is read before the status check. A non-success code still throws and discards
        // the body.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        response.EnsureSuccessStatusCode();
        var parsed = JsonSerializer.Deserialize<CadPushResponse>(body, JsonOptions)
            ?? throw new InvalidDataException("푸시 응답이 비어 있습니다.");
        // The commit id, status and canonical revision id come straight from the server response.
        return new CadPushResult(parsed.Commit.Id, parsed.Commit.Status, parsed.CanonicalRevisionId);
    }

    public async Task<CadPullResult> PullCanonicalCadAsync(string projectId, string accessToken, CancellationToken cancellationToken)
    {
        using var request = CreateAuthorizedRequest(HttpMethod.Get, $"/api/v1/cad/projects/{Uri.EscapeDataString(projectId)}/pull", accessToken);
        // ResponseHeadersRead lets ReadBoundedBytesAsync stop an oversized body without buffering
        // all of it first.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        var bytes = await ReadBoundedBytesAsync(
            response.Content,
            MaxCanonicalCadBytes,
            "승인된 CAD 정본의 크기가 안전 범위를 벗어났습니다.",
            cancellationToken);
        // An empty body gets the same size error as an oversized one.
        if (bytes.Length == 0)
            throw new InvalidDataException("승인된 CAD 정본의 크기가 안전 범위를 벗어났습니다.");
        var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // Only the part after the first '=' is kept, so "sha-256=abc" yields "abc". If the header
        // is absent or has no '=', serverDigest is null and the comparison is skipped.
        var serverDigest = response.Headers.TryGetValues("Digest", out var digestValues)
            ? digestValues.FirstOrDefault()?.Split('=', 2).ElementAtOrDefault(1)?.Trim().ToLowerInvariant()
            : null;
        if (!string.IsNullOrWhiteSpace(serverDigest) && !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(digest), Encoding.ASCII.GetBytes(serverDigest)))
            throw new InvalidDataException("승인된 CAD 정본의 무결성 값이 일치하지 않습니다.");
        var revisionId = response.Headers.TryGetValues("X-DORVARIX-CAD-Revision", out var revisions)
            ? revisions.FirstOrDefault()
            : null;
        var authorityOpsRevisionId = response.Headers.TryGetValues("X-DORVARIX-Ops-Revision", out var opsRevisions)
            ? opsRevisions.FirstOrDefault()?.Trim()
            : null;
        var authorityOpsDocVersionText = response.Headers.TryGetValues("X-DORVARIX-Ops-Doc-Version", out var opsVersions)
            ? opsVersions.FirstOrDefault()?.Trim()
            : null;
        // NumberStyles.None accepts only bare digits, so a sign or inner spaces make the parse
        // fail. Trimming above removes any outer spaces first.
        if (string.IsNullOrWhiteSpace(authorityOpsRevisionId)
            || !int.TryParse(authorityOpsDocVersionText, NumberStyles.None, CultureInfo.InvariantCulture, out var authorityOpsDocVersion)
            || authorityOpsDocVersion < 0)
        {
            throw new InvalidDataException("승인된 CAD 정본에 4.Ops 권위 식별 헤더가 없습니다.");
        }
        // A missing CAD revision header is reported as "current-ops". The digest returned is the
        // one computed locally.
        return new CadPullResult(bytes, revisionId ?? "current-ops", digest, authorityOpsRevisionId, authorityOpsDocVersion);
    }

    public async Task<string?> EnsureAssetPackageAsync(
        AssetDefinition asset,
        string accessToken,
        CancellationToken cancellationToken)
    {
        // Assets without a package path or digest have no package, and the method returns null
        // instead of throwing.
        if (string.IsNullOrWhiteSpace(asset.PackagePath) || string.IsNullOrWhiteSpace(asset.PackageDigest)) return null;
        // The asset id allows 1 to 80 lowercase letters, digits or hyphens, and the version must
        // be three dotted numbers such as 1.2.3. This keeps both usable as single path segments
        // below.
        if (!Regex.IsMatch(asset.AssetId, "^[a-z0-9-]{1,80}$") || !Regex.IsMatch(asset.Version, "^[0-9]+\\.[0-9]+\\.[0-9]+$"))
            throw new InvalidDataException("asset package identity is unsafe");
        if (!asset.PackageDigest.StartsWith("sha256:", StringComparison.Ordinal))
            throw new InvalidDataException("asset package digest is missing");
        // For "sha256:ab12…", expected becomes "ab12…", with the prefix removed and the case kept
        // as given.
        var expected = asset.PackageDigest["sha256:".Length..];

        var root = Path.Combine(_cacheRoot, "assets", asset.AssetId);
        var path = Path.Combine(root, asset.Version + ".zip");
        // Callers asking for the same package path wait in turn, so only one downloads or moves
        // that zip at a time.
        var gate = PackageLocks.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try { return await EnsureAssetPackageCoreAsync(asset, asset.PackagePath, accessToken, expected, root, path, cancellationToken); }
        finally { gate.Release(); }
    }

    public async Task<string?> EnsureAssetSourceAsync(
        AssetDefinition asset,
        string accessToken,
        CancellationToken cancellationToken)
    {
        var package = await EnsureAssetPackageAsync(asset, accessToken, cancellationToken);
        // This returns null when there is no package or the catalog names no source entry.
        // Otherwise the verifier extracts the source from the verified zip.
        return package is null || string.IsNullOrWhiteSpace(asset.SourceEntry)
            ? null
            : AssetPackageVerifier.MaterializeSource(package, asset);
    }

    public async Task<string?> EnsureAssetPreviewAsync(
        AssetDefinition asset,
        string accessToken,
        CancellationToken cancellationToken)
    {
        ValidateAssetIdentity(asset);
        var root = Path.Combine(_cacheRoot, "assets", asset.AssetId);
        var path = Path.Combine(root, asset.Version + ".preview.png");
        // The preview gate is held for the whole method, including the package fallback, so the
        // package gate is always taken inside the preview gate here.
        var gate = PreviewLocks.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            // A cached file is reused only if it passes the PNG, size and digest checks. A failing
            // file is deleted so that the fetch below replaces it.
            if (File.Exists(path) && await VerifyPreviewFileAsync(path, asset.PreviewDigest, cancellationToken)) return path;
            if (File.Exists(path)) File.Delete(path);
            if (asset.HasCatalogPreview)
            {
                // The digest is normalised before the download, so a malformed catalog digest
                // throws without any network call.
                var expected = NormalizeSha256(asset.PreviewDigest);
                Directory.CreateDirectory(root);
                using var request = CreateCatalogContentRequest(asset.PreviewUrl, accessToken);
                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();
                var bytes = await ReadBoundedBytesAsync(response.Content, MaxPreviewBytes, "asset preview size is invalid", cancellationToken);
                // The first eight bytes must equal the fixed table in IsPng.
                if (bytes.Length == 0 || !IsPng(bytes)) throw new InvalidDataException("asset preview is not a supported PNG");
                var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(actual), Encoding.ASCII.GetBytes(expected)))
                    throw new InvalidDataException("asset preview digest mismatch");
                // The bytes go to a temporary file that is renamed over the target, so a
                // concurrent reader never sees a partial preview.
                await WriteAtomicAsync(path, bytes, cancellationToken);
                return path;
            }
            // Without a catalog preview, the image is extracted from the asset package, and a
            // missing package gives null.
            var package = await EnsureAssetPackageAsync(asset, accessToken, cancellationToken);
            return package is null ? null : AssetPackageVerifier.MaterializePreview(package, asset);
        }
        finally { gate.Release(); }
    }

    private async Task<string> EnsureAssetPackageCoreAsync(AssetDefinition asset, string packagePath, string accessToken, string expected, string root, string path, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(root);
        // Temporary files older than one day are removed, and delete errors are ignored so that a
        // locked file doesn't block the download.
        foreach (var stale in Directory.EnumerateFiles(root, "*.tmp")
            .Where(file => File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-1)))
        {
            try { File.Delete(stale); }
            catch { }
        }
        if (File.Exists(path))
        {
            // A cached zip that fails verification is moved to quarantine/<version>-<UTC
            // yyyyMMddHHmmss>.zip and then downloaded again. Two moves within the same second
            // overwrite each other.
            if (await VerifyPackageAsync(path, asset, expected, cancellationToken)) return path;
            var quarantine = Path.Combine(root, "quarantine");
            Directory.CreateDirectory(quarantine);
            File.Move(path, Path.Combine(quarantine, $"{asset.Version}-{DateTime.UtcNow:yyyyMMddHHmmss}.zip"), overwrite: true);
        }
        using var request = CreateAssetPackageRequest(packagePath, accessToken);
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // The declared length is checked first. The streamed total below enforces the same 10 MiB
        // cap when the header is missing or wrong.
        if (response.Content.Headers.ContentLength > 10 * 1024 * 1024) throw new InvalidDataException("asset package exceeds size limit");
        // A GUID in the name plus FileMode.CreateNew stops two writers from sharing one temporary
        // file.
        var temporary = Path.Combine(root, $"{asset.Version}-{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920]; long total = 0;
                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellationToken);
                    if (read == 0) break;
                    total += read; if (total > 10 * 1024 * 1024) throw new InvalidDataException("asset package exceeds size limit");
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
            }
            if (!await VerifyPackageAsync(temporary, asset, expected, cancellationToken)) throw new InvalidDataException("asset package digest or contract mismatch");
            // Only a verified download replaces the cached zip. The finally block removes the
            // temporary file after any failure, and after a successful move the file is already
            // gone.
            File.Move(temporary, path, overwrite: true);
            return path;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private HttpRequestMessage CreateAssetPackageRequest(string packagePath, string accessToken)
    {
        // An absolute URL must be HTTPS and is fetched without the Bearer token. A relative path
        // goes to the API base with the token.
        if (Uri.TryCreate(packagePath, UriKind.Absolute, out var absolute))
        {
            if (absolute.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("asset package URL must use HTTPS");
            return new HttpRequestMessage(HttpMethod.Get, absolute);
        }
        return CreateAuthorizedRequest(HttpMethod.Get, packagePath, accessToken);
    }

    /// <summary>
    /// This repeats the manifest checks so that cached text is held to the same rules as fresh
    /// text. After parsing, only schema "dorvarix.cad.catalog.v1" is accepted.
    /// </summary>
    private static IReadOnlyList<AssetDefinition> ParseCatalog(string raw, string? publicKeyPem, bool allowUnsignedInternalCatalog = false)
    {
        if (!CatalogManifestVerifier.VerifyDigest(raw, out var failure)) throw new InvalidDataException("카탈로그 무결성을 확인하지 못했습니다: " + failure);
        if (string.IsNullOrWhiteSpace(publicKeyPem))
        {
            if (!allowUnsignedInternalCatalog || !CatalogManifestVerifier.IsInternalOnlineOnlyCatalog(raw))
                throw new InvalidDataException("카탈로그 서명을 확인하지 못했습니다: catalog_public_key_missing");
        }
        else if (!CatalogManifestVerifier.VerifySignature(raw, publicKeyPem, out failure)) throw new InvalidDataException("카탈로그 서명을 확인하지 못했습니다: " + failure);
        if (!CatalogManifestVerifier.VerifyValidityWindow(raw, DateTimeOffset.UtcNow, out failure)) throw new InvalidDataException("카탈로그 유효기간을 확인하지 못했습니다: " + failure);
        var parsed = JsonSerializer.Deserialize<CatalogResponse>(raw, JsonOptions)
            ?? throw new InvalidDataException("카탈로그 응답이 비어 있습니다.");
        if (parsed.Schema != "dorvarix.cad.catalog.v1")
            throw new InvalidDataException("지원하지 않는 카탈로그 schema입니다: " + parsed.Schema);
        // Missing fields get defaults: host axis "x", anchor "center", units "millimetres", flip
        // "xy", host mode, anchor policy and source kind "auto". A nested preview object takes
        // precedence over the flat preview fields.
        return parsed.Assets.Select(asset => new AssetDefinition(
            asset.AssetId, asset.DefinitionId, asset.DisplayName, asset.Category,
            asset.Dimensions.Width, asset.Dimensions.Depth, asset.Version,
            asset.PackagePath, asset.PackageDigest,
            asset.SourceEntry, null,
            asset.UsageKind, asset.HostAxis ?? "x", asset.InsertionAnchor ?? "center",
            asset.SourceUnits ?? "millimetres", asset.NominalOpeningWidth,
            asset.FlipPolicy ?? "xy", asset.HostMode ?? "auto", ToHostAnchor(asset.HostAnchor), asset.AnchorPolicy ?? "auto",
            asset.Preview?.Url ?? asset.PreviewUrl, asset.Preview?.Digest ?? asset.PreviewDigest, null,
            asset.SourceKind ?? "auto", asset.DynamicBlock
        )).ToArray();
    }

    private static AssetHostAnchor? ToHostAnchor(CatalogHostAnchor? anchor)
    {
        var point = anchor?.PointMillimetres;
        // An anchor needs at least two point coordinates. Fewer, or none, gives no anchor.
        if (point is null || point.Count < 2) return null;
        // A tangent with fewer than two values becomes (1, 0). A point of [1200, 300] with no
        // tangent becomes the anchor (1200, 300, 1, 0).
        var tangent = anchor!.Tangent is { Count: >= 2 } value ? value : new[] { 1.0, 0.0 };
        return new AssetHostAnchor(point[0], point[1], tangent[0], tangent[1], anchor!.Verified, anchor.Method ?? "catalog");
    }

    private static async Task<bool> VerifyPackageAsync(string path, AssetDefinition asset, string expectedDigest, CancellationToken cancellationToken)
    { return AssetPackageVerifier.Verify(await File.ReadAllBytesAsync(path, cancellationToken), asset, expectedDigest, out _); }

    private string CatalogCachePath() => Path.Combine(_cacheRoot, "manifest.json");
    private static void ValidateAssetIdentity(AssetDefinition asset)
    {
        if (!Regex.IsMatch(asset.AssetId, "^[a-z0-9-]{1,80}$") || !Regex.IsMatch(asset.Version, "^[0-9]+\\.[0-9]+\\.[0-9]+$"))
            throw new InvalidDataException("asset identity is unsafe");
    }
    /// <summary>
    /// The input must be "sha256:" plus 64 hex digits. The result is lowercased so it compares
    /// against the lowercase hex computed locally.
    /// </summary>
    private static string NormalizeSha256(string value)
    {
        if (!value.StartsWith("sha256:", StringComparison.Ordinal)) throw new InvalidDataException("asset preview digest is missing");
        var normalized = value["sha256:".Length..].ToLowerInvariant();
        if (normalized.Length != 64 || normalized.Any(character => !Uri.IsHexDigit(character))) throw new InvalidDataException("asset preview digest is invalid");
        return normalized;
    }

    private HttpRequestMessage CreateCatalogContentRequest(string path, string accessToken)
    {
        if (Uri.TryCreate(path, UriKind.Absolute, out var absolute))
        {
            if (absolute.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("asset content URL must use HTTPS");
            return new HttpRequestMessage(HttpMethod.Get, absolute);
        }
        return CreateAuthorizedRequest(HttpMethod.Get, path, accessToken);
    }

    private static async Task<bool> VerifyPreviewFileAsync(string path, string expectedDigest, CancellationToken cancellationToken)
    {
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken);
        if (bytes.Length == 0 || bytes.Length > MaxPreviewBytes || !IsPng(bytes)) return false;
        // With no expected digest, any non-empty PNG within the size cap is accepted.
        if (string.IsNullOrWhiteSpace(expectedDigest)) return true;
        var expected = NormalizeSha256(expectedDigest);
        var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(actual), Encoding.ASCII.GetBytes(expected));
    }

    private static bool IsPng(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 8
        && bytes[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });

    private static async Task<byte[]> ReadBoundedBytesAsync(
        HttpContent content,
        int maximumBytes,
        string sizeError,
        CancellationToken cancellationToken)
    {
        // A limit below 1 is rejected before any read.
        if (maximumBytes < 1) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        if (content.Headers.ContentLength is { } length && length > maximumBytes)
            throw new InvalidDataException(sizeError);
        // A declared length within the cap pre-sizes the buffer stream. A missing or zero length
        // starts an empty, growable one.
        var initialCapacity = content.Headers.ContentLength is > 0 and <= int.MaxValue
            ? (int)content.Headers.ContentLength!.Value
            : 0;
        using var target = initialCapacity > 0 ? new MemoryStream(initialCapacity) : new MemoryStream();
        await using var source = await content.ReadAsStreamAsync(cancellationToken);
        // The chunk is at most 81,920 bytes, and at most the cap plus one byte for small limits.
        var buffer = new byte[Math.Min(81920, maximumBytes + 1)];
        var total = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken);
            if (read == 0) break;
            // Comparing against the remaining room avoids overflow. Exactly the cap is allowed.
            // With a cap of 2,097,152, total 2,080,000 and read 81,920, the room is 17,152, so the
            // read throws.
            if (read > maximumBytes - total) throw new InvalidDataException(sizeError);
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            total += read;
        }
        return target.ToArray();
    }

    private static async Task WriteAtomicAsync(string destination, byte[] bytes, CancellationToken cancellationToken)
    {
        // The temporary file sits beside the destination, so the move is a rename within the same
        // folder.
        var temporary = destination + $".{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, cancellationToken);
            File.Move(temporary, destination, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static string? LoadBundledCatalogPublicKey()
    {
        var assemblyDirectory = Path.GetDirectoryName(typeof(CadApiClient).Assembly.Location);
        if (string.IsNullOrWhiteSpace(assemblyDirectory)) return null;
        // The key is looked up two folders above the assembly, in
        // Resources/signing/catalog-public.pem, and null means no key is bundled.
        var resource = Path.GetFullPath(Path.Combine(assemblyDirectory, "..", "..", "Resources", "signing", "catalog-public.pem"));
        return File.Exists(resource) ? File.ReadAllText(resource) : null;
    }

    public static bool IsBundledInternalChannel()
    {
        var assemblyDirectory = Path.GetDirectoryName(typeof(CadApiClient).Assembly.Location);
        if (string.IsNullOrWhiteSpace(assemblyDirectory)) return false;
        var resource = Path.GetFullPath(Path.Combine(assemblyDirectory, "..", "..", "Resources", "channel.txt"));
        // Only a channel file whose trimmed text is "internal", in any letter case, reports the
        // internal channel.
        return File.Exists(resource) && string.Equals(File.ReadAllText(resource).Trim(), "internal", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The state is one of four fixed codes. A key is required, so "public_key_missing" is returned
    /// even when unsigned internal catalogs are allowed.
    /// </summary>
    public string GetCatalogDiagnosticState()
    {
        if (string.IsNullOrWhiteSpace(_catalogPublicKeyPem)) return "public_key_missing";
        var cached = CatalogCachePath();
        if (!File.Exists(cached)) return "signed_cache_missing";
        try
        {
            _ = ParseCatalog(File.ReadAllText(cached), _catalogPublicKeyPem, _allowUnsignedInternalCatalog);
            return "signed_cache_valid";
        }
        catch { return "signed_cache_invalid_or_expired"; }
    }
}
