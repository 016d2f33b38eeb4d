using System.Runtime.CompilerServices;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Models.Server;
using BRIVENO.SimAtlas.Infrastructure.security;

namespace BRIVENO.SimAtlas.Infrastructure.Services;

/// <summary>
/// Keeps the branch of each file node beside the node, and gets the node's package key from the
/// key service.
/// </summary>
public class FileNodePackageManager(IAesKeyService aesKeyService) : IFileNodePackageManager
{
    private readonly ConditionalWeakTable<FileNode, Branch> _branches = new();

    public Branch? GetBranch(FileNode node) => _branches.TryGetValue(node, out var branch) ? branch : null;

    public void SetBranch(FileNode node, Branch branch) => _branches.AddOrUpdate(node, branch);

    public async Task<SecureByteArray?> GetDecryptionKey(FileNode node)
    {
        var branch = GetBranch(node);
        return branch == null ? null : await aesKeyService.GetKeyForPackageAsync(branch.Package.Id.ToString());
    }
}
