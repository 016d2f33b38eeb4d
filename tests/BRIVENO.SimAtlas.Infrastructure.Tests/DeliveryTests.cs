using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Infrastructure.HttpDownload;
using BRIVENO.SimAtlas.Infrastructure.Services;
using CdnStandIn;

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

public class DeliveryTests
{
    private static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

    /// <summary>
    /// A public CDN folder with the four gzipped catalogue files.
    /// </summary>
    internal static string PublishCatalogue(object[] packages)
    {
        var folder = TestEnvironment.NewFolder();
        void Write(string name, object value) => File.WriteAllBytes(Path.Combine(folder, name), Delivery.Gzip(JsonSerializer.SerializeToUtf8Bytes(value)));
        Write("all_packages.json.gz", packages);
        Write("used_airports.json.gz", new[] { new { Id = 11, Name = "Munich", IcaoCode = "EDDM", LatitudeDeg = 48.3538, LongitudeDeg = 11.7861 } });
        Write("public_developers.json.gz", new[] { new { Id = 3, FullName = "BRIVENO" } });
        Write("used_areas.json.gz", new[] { new { Id = 21, Name = "Alps", RefLatitude = 47.0, RefLongitude = 11.0, RadiusKm = 50.0 } });
        return folder;
    }

    internal static readonly object[] OnePackage =
        [new { Id = Delivery.PackageId, Name = "Munich", Simulators = new[] { 1 }, AirportIds = new[] { 11 }, AreaIds = new[] { 21 }, DeveloperID = 3 }];

    [Fact]
    public async Task Catalogue_is_loaded_from_the_public_cdn_and_linked()
    {
        using var delivery = await Delivery.Start();
        delivery.Accounts.Server.SetBranches("MSFS2024", $"{{\"{Delivery.PackageId}\":[{{\"id\":\"b-1\",\"name\":\"Stable\",\"releaseName\":\"REL1\"}}]}}");
        using var cdn = new StaticFileServer(PublishCatalogue(OnePackage));
        Environment.SetEnvironmentVariable("SIMATLAS_PUBLIC_CDN_URL", cdn.Url);

        await delivery.Datasets.UpdateDatasets();

        var package = Assert.Single(delivery.Datasets.PackagesBySimulator(SimulatorVersion.MSFS2024));
        Assert.Equal("EDDM", Assert.Single(package.Airports).IcaoCode);
        Assert.Same(package, package.Airports[0].Packages.Single());
        Assert.Equal("Alps", Assert.Single(package.Areas).Name);
        Assert.Equal("BRIVENO", package.Developer!.FullName);
        var branch = Assert.Single(package.Branches[SimulatorVersion.MSFS2024]);
        Assert.Same(package, branch.Package);
        Assert.False(package.Branches.ContainsKey(SimulatorVersion.MSFS2020));
        Assert.Empty(delivery.Datasets.PackagesBySimulator(SimulatorVersion.MSFS2020));
    }

    [Fact]
    public async Task An_empty_catalogue_is_refused_and_the_old_one_kept()
    {
        using var delivery = await Delivery.Start();
        using var empty = new StaticFileServer(PublishCatalogue([]));
        Environment.SetEnvironmentVariable("SIMATLAS_PUBLIC_CDN_URL", empty.Url);

        await Assert.ThrowsAnyAsync<Exception>(() => delivery.Datasets.UpdateDatasets());
        Assert.Empty(delivery.Datasets.Packages);
    }

    [Fact]
    public async Task Release_meta_is_fetched_with_the_token_cached_encrypted_and_read_back()
    {
        using var delivery = await Delivery.Start();
        var meta = new ReleaseMeta { CommunityContent = [new FolderNode("brv-airport-eddm") { Children = [new FileNode { Name = "layout.json", MD5 = "00", Length = 2 }] }] };
        delivery.WriteCdnFile("RELEASES/REL1/REL1.RMETA.GZ", Delivery.Gzip(JsonSerializer.SerializeToUtf8Bytes(meta)));

        var fetched = await delivery.Datasets.GetReleaseMeta(delivery.Branch);
        delivery.Cdn.Dispose();

        Assert.Equal("layout.json", fetched.CommunityContent[0].Children[0].Name);
        var cached = Path.Combine(delivery.Accounts.Env.ConfigCachePath, "ReleaseMetas", "REL1.RMETA.ENC");
        Assert.DoesNotContain("layout.json", File.ReadAllText(cached));
        var fresh = new Repositories.DatasetRepository(delivery.Fetcher, delivery.Accounts.Env, delivery.Accounts.Service, delivery.Settings);
        Assert.IsType<FileNode>((await fresh.GetReleaseMeta(delivery.Branch)).CommunityContent[0].Children[0]);
    }

    [Fact]
    public async Task Files_are_assured_into_the_cache_and_resolved_plain_gzipped_and_encrypted()
    {
        using var delivery = await Delivery.Start();
        var plain = delivery.Publish("plain.txt", Text("plain content"));
        var zipped = delivery.Publish("zipped.txt", Text("zipped content"), gzip: true);
        var secret = delivery.Publish("secret.bgl", Text("secret scenery bytes"), encrypt: true);

        Assert.Equal(delivery.CacheFile(plain.MD5), await delivery.Files.AssureFileAsync(plain, DownloadPriority.High));
        Assert.True(delivery.Files.IsFileAvailOffline(plain));
        Assert.Equal(plain.Length, delivery.Files.GetDownloadDetails(plain).DownloadedBytes);

        foreach (var (node, expected) in new[] { (plain, "plain content"), (zipped, "zipped content"), (secret, "secret scenery bytes") })
        {
            using var stream = await delivery.Files.ResolveFileAsync(node);
            Assert.Equal(expected, await new StreamReader(stream).ReadToEndAsync());
        }
    }

    [Fact]
    public async Task A_download_is_retried_after_a_server_error_and_not_after_a_404()
    {
        using var downloader = new BezzadDownloader(new AsyncFileService());
        var folder = TestEnvironment.NewFolder();

        using (var flaky = TestHttp.Statuses(500, 200))
        {
            await downloader.DownloadFileAsync(flaky.Url + "file", Path.Combine(folder, "a"), new DownloadOptions());
            Assert.Equal(2, flaky.Requests);
        }
        using (var missing = TestHttp.Statuses(404))
        {
            await Assert.ThrowsAsync<HttpRequestException>(() => downloader.DownloadFileAsync(missing.Url + "file", Path.Combine(folder, "b"), new DownloadOptions()));
            Assert.Equal(1, missing.Requests);
        }
    }

    [Fact]
    public async Task Queued_downloads_start_in_priority_order()
    {
        var gate = new SemaphoreSlim(0);
        var order = new List<string>();
        using var server = new TestHttp(async (context, _) =>
        {
            var name = context.Request.Url!.AbsolutePath.Trim('/');
            lock (order) order.Add(name);
            if (name.StartsWith("busy")) await gate.WaitAsync();
            await context.Response.OutputStream.WriteAsync("x"u8.ToArray());
        });
        using var downloader = new BezzadDownloader(new AsyncFileService());
        var folder = TestEnvironment.NewFolder();
        Task Get(string name, DownloadPriority priority) =>
            downloader.DownloadFileAsync(server.Url + name, Path.Combine(folder, name), new DownloadOptions { Priority = priority });

        var busy = Enumerable.Range(1, 6).Select(i => Get("busy" + i, DownloadPriority.High)).ToList();
        await TestEnvironment.WaitUntil(() => { lock (order) return order.Count == 5; });
        var queued = new[] { Get("low", DownloadPriority.Low), Get("normal", DownloadPriority.Normal), Get("dependency", DownloadPriority.Dependency), Get("high", DownloadPriority.High) };
        for (var i = 0; i < 6; i++)
        {
            gate.Release();
            await Task.Delay(300);
        }
        await Task.WhenAll(queued.Concat(busy));

        Assert.Equal(["high", "dependency", "normal", "low"], order.Where(n => !n.StartsWith("busy")));
    }

    [Fact]
    public async Task Disposing_the_manager_cancels_active_and_queued_downloads()
    {
        var held = new TaskCompletionSource();
        using var server = new TestHttp((_, _) => held.Task);
        var downloader = new BezzadDownloader(new AsyncFileService());
        var folder = TestEnvironment.NewFolder();
        var downloads = Enumerable.Range(1, 7)
            .Select(i => downloader.DownloadFileAsync(server.Url + i, Path.Combine(folder, i.ToString()), new DownloadOptions())).ToList();
        await TestEnvironment.WaitUntil(() => server.Requests == 5);

        downloader.Dispose();

        foreach (var download in downloads)
        {
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => download.WaitAsync(TimeSpan.FromSeconds(10)));
        }
    }

    [Fact]
    public async Task A_bundle_is_extracted_into_the_cache()
    {
        using var delivery = await Delivery.Start();
        var content = Text("bundled texture");
        var md5 = Convert.ToHexStringLower(MD5.HashData(content));
        using (var tar = new MemoryStream())
        {
            using (var writer = new TarWriter(tar, leaveOpen: true))
            {
                writer.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, md5.ToUpperInvariant() + ".AF") { DataStream = new MemoryStream(content) });
            }
            delivery.WriteCdnFile("RELEASES/REL1/textures.tar.gz", Delivery.Gzip(tar.ToArray()));
        }
        var node = new FileNode { Name = "texture.dds", MD5 = md5, Length = content.Length, ArchiveName = "textures.tar.gz" };
        delivery.PackageManager.SetBranch(node, delivery.Branch);

        Assert.True(await delivery.Bundles.DownloadAndExtractBundleAsync("textures.tar.gz", [node]));

        Assert.Equal(content, File.ReadAllBytes(delivery.CacheFile(md5)));
        Assert.True(delivery.Bundles.IsBundleExtracted("REL1", "textures.tar.gz"));
    }

    [Fact]
    public async Task Cache_cleanup_removes_unused_files_and_the_integrity_scan_a_corrupt_one()
    {
        using var delivery = await Delivery.Start();
        string Put(int package, byte[] content, string? name = null)
        {
            var path = Path.Combine(delivery.Settings.Current.CachePath, package.ToString(), name ?? Convert.ToHexStringLower(MD5.HashData(content)));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, content);
            return path;
        }
        var used = Put(7, Text("used"));
        var unused = Put(7, Text("unused"));
        var orphan = Put(9, Text("orphan"));

        var result = await delivery.Cache.ClearUnusedFilesAsync(new() { [7] = [Path.GetFileName(used)] }, null);

        Assert.Equal((1, 1), (result.FilesDeleted, result.FoldersDeleted));
        Assert.True(File.Exists(used));
        Assert.False(File.Exists(unused));
        Assert.False(Directory.Exists(Path.GetDirectoryName(orphan)));

        var corrupt = Put(7, Text("changed on disk"), Convert.ToHexStringLower(MD5.HashData(Text("original"))));
        Assert.False(delivery.Cache.ScanCacheIntegrity(null));
        Assert.False(File.Exists(corrupt));
        Assert.True(File.Exists(used));
    }
}
