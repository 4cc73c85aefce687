/*
 * A plain candidate record with no serialization attributes; every collection is initialized, so
 * callers can add items without a null check.
 */
using System;
using System.Collections.Generic;

namespace LanneVio.Models.greenhouse;

public class GreenhouseCandidate
{
    public int Id { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Company { get; set; }
    public string Title { get; set; }
    /// <summary>
    /// DateTime properties that are never set default to DateTime.MinValue, not null.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public List<EmailAddress> EmailAddresses { get; set; } = new List<EmailAddress>();
    public List<PhoneNumber> PhoneNumbers { get; set; } = new List<PhoneNumber>();
    public List<SocialMediaAddress> SocialMediaAddresses { get; set; } = new List<SocialMediaAddress>();
    public List<Attachment> Attachments { get; set; } = new List<Attachment>();
    public List<Application> Applications { get; set; } = new List<Application>();
    /// <summary>
    /// Custom field values are strings; Add throws on a duplicate key, while the indexer overwrites
    /// it.
    /// </summary>
    public Dictionary<string, string> CustomFields { get; set; } = new Dictionary<string, string>();
}
