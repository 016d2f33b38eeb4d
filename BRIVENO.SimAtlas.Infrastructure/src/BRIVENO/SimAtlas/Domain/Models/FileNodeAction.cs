namespace BRIVENO.SimAtlas.Domain.Models;

public enum FileNodeAction
{
    Open
}
