namespace BRIVENO.SimAtlas.Domain.Models;

public class Developer
{
    public int Id { get; set; }
    public string FullName { get; set; } = string.Empty;
}
