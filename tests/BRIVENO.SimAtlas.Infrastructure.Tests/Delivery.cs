using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Models.Server;
using BRIVENO.SimAtlas.Infrastructure.bunny;
using BRIVENO.SimAtlas.Infrastructure.HttpDownload;
using BRIVENO.SimAtlas.Infrastructure.Repositories;
using BRIVENO.SimAtlas.Infrastructure.Services;
using CdnStandIn;
using Microsoft.Extensions.Logging.Abstractions;

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

/// <summary>
/// The file-delivery services composed as the program composes them, over a signed-in account and
/// a private CDN on 127.0.0.1 that checks the account's CDN token.
/// </summary>
internal sealed class Delivery : IDisposable
{
    public const int PackageId = 7;

    public Accounts Accounts { get; }
    public string CdnRoot { get; } = TestEnvironment.NewFolder();
    public StaticFileServer Cdn { get; }
    public UserSettingsService Settings { get; }
    public LocalCacheService Cache { get; }
    public BezzadDownloader Downloader { get; }
    public SupabaseCndTokenProvider Tokens { get; }
    public BunnyFileFetcher Fetcher { get; }
    public AesKeyService Keys { get; }
    public FileNodePackageManager PackageManager { get; }
    public FileStateService States { get; }
    public BundleDownloadService Bundles { get; }
    public FileRepository Files { get; }
    public DatasetRepository Datasets { get; }
    public byte[] PackageKey { get; } = RandomNumberGenerator.GetBytes(32);
    public Branch Branch { get; }

    private Delivery(Accounts accounts)
    {
        Accounts = accounts;
        Cdn = new StaticFileServer(CdnRoot, accounts.Server.CdnToken);
        accounts.Server.CdnBaseUrl = Cdn.Url;
        accounts.Server.AddPackageKey(PackageId, Convert.ToHexString(PackageKey));
        accounts.Server.SetPackageOwned(Accounts.Email, PackageId);

        Settings = new UserSettingsService(accounts.Env);
        Settings.Current.CachePath = Path.Combine(accounts.Env.RootPath, "cache");
        var asyncFiles = new AsyncFileService();
        Cache = new LocalCacheService(Settings, new FileSystemCache());
        Downloader = new BezzadDownloader(asyncFiles);
        Tokens = new SupabaseCndTokenProvider(accounts.Service);
        Fetcher = new BunnyFileFetcher(Downloader, Tokens, asyncFiles, Cache);
        Keys = new AesKeyService(accounts.Service, accounts.Rsa, NullLogger<AesKeyService>.Instance);
        PackageManager = new FileNodePackageManager(Keys);
        States = new FileStateService(Cache, PackageManager);
        Bundles = new BundleDownloadService(Fetcher, Cache, PackageManager, States, asyncFiles);
        Files = new FileRepository(Cache, Fetcher, PackageManager, States, Bundles);
        Datasets = new DatasetRepository(Fetcher, accounts.Env, accounts.Service, Settings);
        Branch = new Branch { Id = "b-1", Name = "Stable", ReleaseName = "REL1", Package = new Package { Id = PackageId, Name = "Test Airport" } };
    }

    public static async Task<Delivery> Start() => new(await Accounts.SignedIn());

    public string CacheFile(string md5) => Path.Combine(Settings.Current.CachePath, PackageId.ToString(), md5);

    /// <summary>
    /// Puts a release file on the CDN under its MD5 name and returns its node, joined to the branch.
    /// </summary>
    public FileNode Publish(string name, byte[] content, bool gzip = false, bool encrypt = false)
    {
        var stored = encrypt ? Encrypt(content, PackageKey) : content;
        var node = new FileNode { Name = name, MD5 = Convert.ToHexStringLower(MD5.HashData(stored)), Length = stored.Length, Encrypted = encrypt };
        WriteCdnFile($"RELEASES/{Branch.ReleaseName}/{node.MD5.ToUpperInvariant()}.AF", gzip ? Gzip(stored) : stored);
        PackageManager.SetBranch(node, Branch);
        return node;
    }

    public void WriteCdnFile(string path, byte[] content)
    {
        var full = Path.Combine(CdnRoot, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, content);
    }

    public static byte[] Gzip(byte[] content)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest))
        {
            gzip.Write(content);
        }
        return output.ToArray();
    }

    /// <summary>
    /// The encrypted cache-file layout, written independently of the reader: tag, nonce, then
    /// AES-CTR over the success header and the content.
    /// </summary>
    public static byte[] Encrypt(byte[] content, byte[] key)
    {
        var plain = Encoding.ASCII.GetBytes("SIMATLAS-OK-HDR!").Concat(content).ToArray();
        var nonce = RandomNumberGenerator.GetBytes(16);
        using var aes = Aes.Create();
        aes.Key = key;
        var cipher = new byte[plain.Length];
        for (var block = 0; block * 16 < plain.Length; block++)
        {
            var counter = (byte[])nonce.Clone();
            for (int i = 15, carry = block; i >= 0 && carry != 0; i--)
            {
                var sum = counter[i] + (carry & 0xFF);
                counter[i] = (byte)sum;
                carry = (carry >> 8) + (sum >> 8);
            }
            var keystream = aes.EncryptEcb(counter, PaddingMode.None);
            for (var j = 0; j < 16 && block * 16 + j < plain.Length; j++)
            {
                cipher[block * 16 + j] = (byte)(plain[block * 16 + j] ^ keystream[j]);
            }
        }
        return Encoding.ASCII.GetBytes("SAENC001").Concat(nonce).Concat(cipher).ToArray();
    }

    public void Dispose()
    {
        Fetcher.Dispose();
        Downloader.Dispose();
        Tokens.Dispose();
        Cdn.Dispose();
    }
}
