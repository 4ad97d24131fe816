/*
 * Holds one catalog category's id and name, plus a count and a flag.
 */
namespace MeltaLin.Models;

public sealed class CategoryItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Count { get; set; }
    public bool IsSpecial { get; set; }
}
