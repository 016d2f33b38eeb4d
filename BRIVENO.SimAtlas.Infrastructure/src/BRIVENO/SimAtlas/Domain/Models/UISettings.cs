namespace BRIVENO.SimAtlas.Domain.Models;

public class UISettings
{
}
