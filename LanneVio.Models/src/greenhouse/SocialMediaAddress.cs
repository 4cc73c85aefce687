/*
 * A social media address value and its type, both strings.
 */
namespace LanneVio.Models.greenhouse;

public class SocialMediaAddress
{
    public string Value { get; set; }
    public string Type { get; set; }
}
