/*
 * Carries the section, requirement and CV hit of an add-to-custom-CV request as read-only values
 * set once in the constructor.
 */
using LanneVio.Modules.Matcher.Core;

namespace LanneVio.Modules.Matcher.UI;

public sealed class AddToCustomCvEventArgs : EventArgs
{
    public AddToCustomCvEventArgs(string section, string requirement, CvHit hit)
    {
        Section = section;
        Requirement = requirement;
        Hit = hit;
    }
       
    public string Section { get; }
    public string Requirement { get; }
    public CvHit Hit { get; }
}
