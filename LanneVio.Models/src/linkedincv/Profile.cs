namespace LanneVio.Models.linkedincv;

/// <summary>
/// Profile row from a profile export (Profile.csv); every column is kept as raw text.
/// </summary>
public class Profile
{
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? MaidenName { get; set; }
    public string? Address { get; set; }
    public string? BirthDate { get; set; }
    public string? Headline { get; set; }
    public string? Summary { get; set; }
    public string? Industry { get; set; }
    public string? ZipCode { get; set; }
    public string? GeoLocation { get; set; }
    public string? TwitterHandles { get; set; }
    public string? Websites { get; set; }
    public string? InstantMessengers { get; set; }
}
