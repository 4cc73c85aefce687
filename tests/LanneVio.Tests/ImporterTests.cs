/*
 * Checks that each resume importer turns its file format into JSON Resume text. It also covers the
 * offline importer's diagnostics, rule loading, approved structure profiles and the import format
 * catalog. Each instance creates its own temp folder, the Write helpers build input files there,
 * and Dispose deletes the folder, so no file outlives one case. The same fourteen lines feed both
 * the PDF and the Word writer, so the offline handler sees the same text from either. The
 * diagnostics name each input line as a source block numbered from 1.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using LanneVio.Abstractions;
using LanneVio.Importer;
using PageSize = UglyToad.PdfPig.Content.PageSize;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace LanneVio.Tests;

public sealed class ImporterTests : IDisposable
{
    /// <summary>
    /// One entry per generated line; the first employer is the fifth line, which is why its trace
    /// points at block-5. The period 03/2019 - present is what the date mapping checks below.
    /// </summary>
    private static readonly string[] _cvLines =
    [
        "Kari Nordmann", "Senior Developer", "kari@example.com | +47 912 34 567",
        "Work experience", "Acme AS", "Developer", "03/2019 - present", "Built the billing system",
        "Education", "University of Oslo", "Computer Science", "2014 - 2019",
        "Skills", "C#, SQL, Azure",
    ];

    /// <summary>
    /// A separate folder per instance, because xUnit creates a new class instance for every case.
    /// </summary>
    private readonly string _folder = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "lannevio-importer-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// The recursive delete removes every file the case wrote.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    [Theory]
    [InlineData(ModuleFormatIds.JsonResume)]
    [InlineData(ModuleFormatIds.EuropassCv)]
    [InlineData(ModuleFormatIds.LinkedinCv)]
    [InlineData(ModuleFormatIds.PdfResume)]
    [InlineData(ModuleFormatIds.WordResume)]
    public async Task Each_import_handler_turns_its_format_into_json_resume(string formatId)
    {
        (IResumeImportHandler handler, string path) = formatId switch
        {
            ModuleFormatIds.JsonResume => ((IResumeImportHandler)new JsonResumeImportHandler(), WriteJsonResume()),
            ModuleFormatIds.EuropassCv => (new EuropassImportHandler(), WriteEuropass()),
            ModuleFormatIds.LinkedinCv => (new LinkedinImportHandler(), WriteLinkedinZip()),
            ModuleFormatIds.PdfResume => (new OfflineResumeImportHandler(formatId), WritePdf(_cvLines)),
            _ => (new OfflineResumeImportHandler(formatId), WriteDocx(_cvLines)),
        };

        // Only fields that all five sources contain are checked, so the same assertions hold for
        // every format.
        JsonNode resume = JsonNode.Parse(await handler.ImportAsync(path))!;

        Assert.Equal(formatId, handler.FormatId);
        Assert.Equal("Kari Nordmann", (string?)resume["basics"]!["name"]);
        Assert.Equal("Acme AS", (string?)resume["work"]![0]!["name"]);
        Assert.Equal("Developer", (string?)resume["work"]![0]!["position"]);
        Assert.Equal("University of Oslo", (string?)resume["education"]![0]!["institution"]);
    }

    [Fact]
    public async Task Offline_import_maps_dates_and_skills_by_the_shipped_rules_and_traces_its_source()
    {
        ResumeImportResult result = await new OfflineResumeImportHandler(ModuleFormatIds.WordResume)
            .ImportWithDiagnosticsAsync(WriteDocx(_cvLines));
        JsonNode resume = JsonNode.Parse(result.Json)!;

        // 03/2019 becomes a year-month value, and present leaves endDate unset rather than storing
        // the word.
        Assert.Equal("2019-03", (string?)resume["work"]![0]!["startDate"]);
        Assert.Null(resume["work"]![0]!["endDate"]);
        // The comma list on the skills line is split into separate trimmed keywords.
        Assert.Equal(["C#", "SQL", "Azure"], resume["skills"]![0]!["keywords"]!.AsArray().Select(node => (string?)node));
        // Every input line is one source block and none is left unused, so each line was either a
        // heading or mapped into a field.
        Assert.Equal(_cvLines.Length, result.Diagnostics.SourceBlocks.Count);
        Assert.Contains(result.Diagnostics.FieldTraces, trace => trace.Target == "work[0].name" && trace.SourceBlockIds.Single() == "document:block-5");
        Assert.Empty(result.Diagnostics.UnusedBlockIds);
    }

    [Fact]
    public async Task A_plain_detail_line_stays_with_its_entry_when_the_next_entry_has_one_header_line()
    {
        // The second entry has only one header line before its dates, so the detail line above it
        // could be taken as that entry's position. The checks expect the detail to stay a
        // highlight of the first entry and the second entry to have no position.
        JsonNode resume = JsonNode.Parse(await new OfflineResumeImportHandler(ModuleFormatIds.WordResume).ImportAsync(WriteDocx(
            ["Kari Nordmann", "Work experience", "Acme AS", "2019 - present", "Built the billing system", "Beta AS", "2015 - 2019"])))!;

        Assert.Equal("""["Built the billing system"]""", resume["work"]![0]!["highlights"]?.ToJsonString());
        Assert.Equal("Beta AS", (string?)resume["work"]![1]!["name"]);
        Assert.Null(resume["work"]![1]!["position"]);
    }

    [Theory]
    [InlineData("Certificates", "certificates")]
    [InlineData("Projects", "projects")]
    public async Task A_lone_bullet_line_in_a_list_section_leaves_each_item_traced_to_its_own_line(string heading, string property)
    {
        ResumeImportResult result = await new OfflineResumeImportHandler(ModuleFormatIds.WordResume)
            .ImportWithDiagnosticsAsync(WriteDocx(["Kari Nordmann", heading, "•", "First item", "Second item"]));

        // The bullet is block 3 and is not an item, and the two following lines keep their own
        // blocks 4 and 5 rather than being merged with it.
        Assert.Equal(["document:block-4", "document:block-5"], result.Diagnostics.FieldTraces
            .Where(trace => trace.Target.StartsWith(property + "[")).Select(trace => trace.SourceBlockIds.Single()));
    }

    [Fact]
    public async Task A_pdf_with_no_readable_text_gives_its_import_error()
    {
        var builder = new PdfDocumentBuilder();
        // A page with only a drawn rectangle has no text, which must raise a typed import error
        // instead of returning an empty resume.
        builder.AddPage(PageSize.A4).DrawRectangle(new PdfPoint(50, 50), 200, 100);
        string path = Path.Combine(_folder, "scan.pdf");
        File.WriteAllBytes(path, builder.Build());

        var error = await Assert.ThrowsAsync<ResumeImportException>(
            () => new OfflineResumeImportHandler(ModuleFormatIds.PdfResume).ImportAsync(path));

        Assert.Equal(ResumeImportError.NoReadablePdfText, error.Error);
    }

    [Fact]
    public void A_bad_rule_is_reported_and_the_other_rules_still_apply()
    {
        string overridePath = Path.Combine(_folder, Filenames.OfflineResumeImportRulesOverrideFileName);
        // The override holds three rules: one with a type and target but no operation, an Extend
        // that adds a work heading word, and a Disable of the skills heading.
        File.WriteAllText(overridePath, """
            { "schemaVersion": 1, "rules": [
              { "id": "section.basics", "type": "SectionHeading", "target": "basics", "values": [ "Contact" ] },
              { "id": "section.work", "operation": "Extend", "values": [ "Karriere" ] },
              { "id": "section.skills", "operation": "Disable" }
            ] }
            """);

        // The shipped rules are read from the application base directory, and the override is
        // applied on top of them.
        OfflineResumeImportConfiguration configuration = OfflineResumeImportRuleLoader.Load(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Filenames.OfflineResumeImportRulesFileName), overridePath);
        OfflineResumeSectionClassification classification = new OfflineResumeSectionClassifier(configuration).Classify(
            new ExtractedResumeDocument([new("Karriere"), new("Acme AS"), new("Skills"), new("C#")]));

        // Only the first rule is reported as an issue, and the other two still take effect.
        OfflineResumeImportRuleIssue issue = Assert.Single(configuration.EffectiveRuleSet.Issues);
        Assert.Equal("section.basics", issue.RuleId);
        // The Extend rule makes the first line a work heading, and the disabled skills rule stops
        // the third line from opening a section. So the three remaining lines all land in work,
        // and the heading itself is not counted.
        Assert.Equal([ResumeSection.Work, ResumeSection.Work, ResumeSection.Work], classification.Lines.Select(line => line.Section));
        // A present term from the shipped rules survives, showing that the override adds to the
        // shipped set instead of replacing it.
        Assert.Contains("nå", configuration.PresentTerms);
    }

    [Fact]
    public async Task An_approved_structure_is_selected_for_the_next_file_laid_out_like_it()
    {
        var handler = new OfflineResumeImportHandler(ModuleFormatIds.WordResume);
        string path = WriteDocx(_cvLines);
        ResumeImportResult first = await handler.ImportWithDiagnosticsAsync(path);

        // No profile exists at the first import, so no match is reported.
        Assert.Empty(first.Diagnostics.StructureProfileMatches!);
        Assert.True(await handler.ApproveStructureProfileAsync(new ResumeStructureProfileApproval(
            path, first.Diagnostics.SourceFingerprint!, "", "My CV layout", first.Json)));
        // Importing the same file again yields the same fingerprint. The saved profile therefore
        // matches, is selected, and is named in the field traces.
        ResumeImportResult second = await handler.ImportWithDiagnosticsAsync(path);

        ResumeStructureProfileMatch match = Assert.Single(second.Diagnostics.StructureProfileMatches!);
        Assert.True(match.Selected);
        Assert.Equal("My CV layout", match.Label);
        Assert.Contains(second.Diagnostics.FieldTraces, trace => trace.StructureProfileId == match.ProfileId);
    }

    [Theory]
    [InlineData(1, ".json", ModuleFormatIds.JsonResume, Import.ImportFormat.JsonResume)]
    [InlineData(2, ".xml", ModuleFormatIds.EuropassCv, Import.ImportFormat.EuropassCv)]
    [InlineData(3, ".pdf", ModuleFormatIds.PdfResume, Import.ImportFormat.PdfResume)]
    [InlineData(4, ".docx", ModuleFormatIds.WordResume, Import.ImportFormat.WordResume)]
    [InlineData(5, ".zip", ModuleFormatIds.LinkedinCv, Import.ImportFormat.LinkedinCV)]
    public void Modules_json_lists_the_import_formats_in_the_order_DetectFormat_assumes(
        int filterIndex, string extension, string formatId, Import.ImportFormat format)
    {
        ModuleCatalog catalog = ModuleCatalog.LoadFromAppBase();

        // Filter indexes 1 to 5 must agree between the catalog order and DetectFormat.
        Assert.Equal(formatId, catalog.FindFormatByFilterIndex(ModuleCapabilities.Import, filterIndex).Format.Id);
        Assert.Equal(format, Import.DetectFormat(filterIndex, "cv" + extension));
        // Index 0 means no filter choice, so the extension alone must decide the same format.
        Assert.Equal(format, Import.DetectFormat(0, "cv" + extension));
    }

    private string WriteJsonResume()
    {
        string path = Path.Combine(_folder, "cv.json");
        File.WriteAllText(path, """
            { "basics": { "name": "Kari Nordmann" },
              "work": [ { "name": "Acme AS", "position": "Developer" } ],
              "education": [ { "institution": "University of Oslo" } ] }
            """);
        return path;
    }

    private string WriteEuropass()
    {
        string path = Path.Combine(_folder, "cv.xml");
        File.WriteAllText(path, """
            <Europass xmlns="http://europass.cedefop.europa.eu/Europass">
              <Identification><PersonName><FirstName>Kari</FirstName><Surname>Nordmann</Surname></PersonName></Identification>
              <WorkExperienceList><WorkExperience>
                <Period><From>2019-03</From></Period><JobTitle>Developer</JobTitle><Employer><Name>Acme AS</Name></Employer>
              </WorkExperience></WorkExperienceList>
              <EducationList><Education><Title>MSc</Title><Organisation><Name>University of Oslo</Name></Organisation></Education></EducationList>
            </Europass>
            """);
        return path;
    }

    private string WriteLinkedinZip()
    {
        string path = Path.Combine(_folder, "linkedin.zip");
        using ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Three CSV entries, each with a header row and one data row; the job's Finished On field
        // is left empty.
        foreach ((string name, string csv) in new[]
        {
            ("Profile.csv", "First Name,Last Name,Headline\nKari,Nordmann,Senior Developer\n"),
            ("Positions.csv", "Company Name,Title,Description,Location,Started On,Finished On\nAcme AS,Developer,,Oslo,Mar 2019,\n"),
            ("Education.csv", "School Name,Start Date,End Date,Notes,Degree Name,Activities\nUniversity of Oslo,2014,2019,,MSc,\n"),
        })
        {
            using StreamWriter writer = new(zip.CreateEntry(name).Open());
            // The writer is disposed at the end of each pass, closing the entry before the next
            // one is created, since create mode allows only one open entry at a time.
            writer.Write(csv);
        }
        return path;
    }

    private string WritePdf(IEnumerable<string> lines)
    {
        var builder = new PdfDocumentBuilder();
        PdfPageBuilder page = builder.AddPage(PageSize.A4);
        PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // Lines go down the page from y 800 in steps of 18, so the fourteenth line sits at 800 -
        // 13 * 18 = 566.
        double y = 800;
        foreach (string line in lines)
        {
            page.AddText(line, 11, new PdfPoint(50, y), font);
            y -= 18;
        }

        string path = Path.Combine(_folder, "cv.pdf");
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    private string WriteDocx(IEnumerable<string> lines)
    {
        string path = Path.Combine(_folder, "cv.docx");
        using WordprocessingDocument document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        // Each line becomes its own paragraph with one run, so the Word import sees the same line
        // breaks as the PDF one.
        document.AddMainDocumentPart().Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new Body(
            lines.Select(line => new Paragraph(new Run(new Text(line))))));
        return path;
    }
}
