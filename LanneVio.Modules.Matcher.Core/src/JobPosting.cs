/*
 * Holds the fields parsed out of a job posting, each as optional text, and joins the descriptive
 * ones into a single text block for matching.
 */
using System.Text.Json.Nodes;

namespace LanneVio.Modules.Matcher.Core;
public sealed class JobPosting
{
    public string? Tittel { get; init; }
    public string? Arbeidsgiver { get; init; }
    public string? Arbeidssted { get; init; }
    public string? Stillingsprosent { get; init; }
    public string? Ansettelsesform { get; init; }

    public string? Ansvarsomrader { get; init; }     // from “Ansvarsområder”
    public string? Hovedoppgaver { get; init; }      // from “Hovedoppgaver”
    public string? Kvalifikasjoner { get; init; }    // from “Kvalifikasjoner”
    public string? PersonligeEgenskaper { get; init; }
    public string? ViTilbyr { get; init; }
    public string? Soknadsfrist { get; init; }
    public string? Kontaktinfo { get; init; }

    // Extra common headings
    public string? Arbeidsoppgaver { get; init; }
    public string? Lonn { get; init; }
    public string? Nettside { get; init; }
    public string? OmArbeidsgiver { get; init; }
    public string? Publiseringsdato { get; init; }
    public string? Kvalifikasjonskrav { get; init; }

    /// <summary>
    /// Joins eleven of the fields with blank lines and skips null or whitespace ones;
    /// Stillingsprosent, Ansettelsesform, Soknadsfrist, Kontaktinfo, Lonn, Nettside and
    /// Publiseringsdato are left out. For example, with only Tittel and Kvalifikasjoner set, the
    /// result is those two texts with one blank line between them.
    /// </summary>
    public string Aggregate() =>
        string.Join("\n\n", new[]
            {
            Tittel, Arbeidsgiver, Arbeidssted, Ansvarsomrader, Hovedoppgaver,
            Arbeidsoppgaver, Kvalifikasjoner, PersonligeEgenskaper, ViTilbyr,
            OmArbeidsgiver, Kvalifikasjonskrav
            }.Where(s => !string.IsNullOrWhiteSpace(s))
);
}
