using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Models.Server;
using BRIVENO.SimAtlas.Infrastructure.security;

namespace BRIVENO.SimAtlas.Application.Services;

/// <summary>
/// Which branch each file node belongs to, and the decryption key of that branch's package.
/// </summary>
public interface IFileNodePackageManager
{
    Branch? GetBranch(FileNode node);
    void SetBranch(FileNode node, Branch branch);
    Task<SecureByteArray?> GetDecryptionKey(FileNode node);
}
