namespace BRIVENO.SimAtlas.Domain.Models.Server;

public class PaddleProductUserStatus
{
    public string? ProductId { get; set; }
    public string? Status { get; set; }
}
