/*
 * Tests the Europass XML and LinkedIn export converters by converting sample input to JSON Resume
 * text and validating it against the schema with JsonValidationHelper. Chosen fields are then
 * checked against the sample values. The refusal cases cover empty XML, XML with a DTD, a foreign
 * namespace, and a zip entry whose path leaves the extraction folder. Zip samples are written to
 * the temp folder by MakeZip and deleted in finally blocks, even when an assertion fails.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using LanneVio.Converter;
using LanneVio.Validator;
using Xunit;

namespace LanneVio.Tests;

public class ConverterTests
{
    private const string EuropassXml = """
        <Europass xmlns="http://europass.cedefop.europa.eu/Europass">
          <Identification>
            <PersonName><FirstName>Kari</FirstName><Surname>Nordmann</Surname></PersonName>
            <ContactInfo>
              <Address><Contact>Storgata 12, 0155 Oslo</Contact></Address>
              <Telephone><Contact>+47 912 34 567</Contact></Telephone>
              <Email><Contact>kari.nordmann@example.no</Contact></Email>
            </ContactInfo>
          </Identification>
          <Headline><Description>Seniorutvikler</Description></Headline>
          <WorkExperienceList>
            <WorkExperience>
              <Period><From>2019-03</From></Period>
              <JobTitle>Seniorutvikler</JobTitle>
              <Employer><Name>Fjordlogistikk AS</Name></Employer>
              <MainActivities>Leder ruteplanleggingen.</MainActivities>
            </WorkExperience>
          </WorkExperienceList>
          <EducationList>
            <Education>
              <Period><From>2010</From><To>2015</To></Period>
              <Title>Master</Title>
              <Organisation><Name>NTNU</Name></Organisation>
              <Field>Informatikk</Field>
            </Education>
          </EducationList>
          <Skills>
            <JobRelated><Description>C#, SQL; c#</Description></JobRelated>
            <LanguageList>
              <MotherTongue><Description>Norsk</Description></MotherTongue>
              <ForeignLanguage><Description>Engelsk</Description><Listening>B2</Listening><Reading>C1</Reading></ForeignLanguage>
            </LanguageList>
          </Skills>
        </Europass>
        """;

    [Fact]
    public void Europass_xml_converts_to_valid_json_resume_with_its_fields()
    {
        // The error text becomes the assertion message if deserializing fails.
        Assert.True(EuropassConverter.TryDeserializeEuropass(EuropassXml, out var cv, out var error), error);

        var json = EuropassConverter.EuropassToJsonResume(cv);

        AssertPassesSchema(json);
        var root = JsonNode.Parse(json)!;
        Assert.Equal("Kari Nordmann", (string?)root["basics"]!["name"]);
        Assert.Equal("kari.nordmann@example.no", (string?)root["basics"]!["email"]);
        Assert.Equal("Storgata 12, 0155 Oslo", (string?)root["basics"]!["location"]!["address"]);
        Assert.Equal("Fjordlogistikk AS", (string?)root["work"]![0]!["name"]);
        Assert.Equal("2019-03", (string?)root["work"]![0]!["startDate"]);
        Assert.Equal("NTNU", (string?)root["education"]![0]!["institution"]);
        // The mother tongue is languages[0], so index 1 is the foreign language. Its expected C1
        // is the Reading level, not the Listening level.
        Assert.Equal("C1", (string?)root["languages"]![1]!["fluency"]);
        // "C#, SQL; c#" is split on both comma and semicolon and the case-only duplicate is
        // dropped, leaving exactly C# and SQL.
        Assert.Equal(new[] { "C#", "SQL" }, root["skills"]![0]!["keywords"]!.AsArray().Select(k => (string?)k));
    }

    [Theory]
    [InlineData("")]
    [InlineData("<!DOCTYPE Europass [<!ENTITY x \"y\">]><Europass xmlns=\"http://europass.cedefop.europa.eu/Europass\">&x;</Europass>")]
    [InlineData("<Europass xmlns=\"http://example.com/other\"></Europass>")]
    public void Europass_input_that_is_empty_has_a_dtd_or_another_namespace_is_refused(string xml)
    {
        Assert.False(EuropassConverter.TryDeserializeEuropass(xml, out var cv, out var error));
        Assert.Null(cv);
        Assert.False(string.IsNullOrWhiteSpace(error));
    }

    [Fact]
    public void Linkedin_export_zip_converts_to_valid_json_resume_with_its_fields()
    {
        // The CSV texts contain quoted fields with commas, and a quoted description with an
        // embedded newline, so the reader must honour CSV quoting.
        var zip = MakeZip(new()
        {
            ["Profile.csv"] = "First Name,Last Name,Maiden Name,Address,Birth Date,Headline,Summary,Industry,Zip Code,Geo Location,Twitter Handles,Websites,Instant Messengers\n"
                + "Kari,Nordmann,,,,Seniorutvikler,\"Utvikler med ti års erfaring, mest i C#.\",Programvare,0155,\"Oslo, Norway\",,,\n",
            ["Positions.csv"] = "Company Name,Title,Description,Location,Started On,Finished On\n"
                + "Fjordlogistikk AS,Seniorutvikler,\"Leder ruteplanleggingen.\nTo linjer.\",Oslo,Mar 2019,\n",
            ["Education.csv"] = "School Name,Start Date,End Date,Notes,Degree Name,Activities\nNTNU,2010,2015,,Master,\n",
            ["Skills.csv"] = "Name\nC#\nSQL\n",
            ["Languages.csv"] = "Name,Proficiency\nNorsk,Native or bilingual proficiency\n",
        });
        try
        {
            var json = LinkedinCVConverter.WriteJsonResume(LinkedinCVConverter.ReadFromZip(zip));

            AssertPassesSchema(json);
            var root = JsonNode.Parse(json)!;
            Assert.Equal("Kari Nordmann", (string?)root["basics"]!["name"]);
            Assert.Equal("Seniorutvikler", (string?)root["basics"]!["label"]);
            Assert.Equal("Utvikler med ti års erfaring, mest i C#.", (string?)root["basics"]!["summary"]);
            // The postal code is taken from the Zip Code column of the profile file.
            Assert.Equal("0155", (string?)root["basics"]!["location"]!["postalCode"]);
            Assert.Equal("Fjordlogistikk AS", (string?)root["work"]![0]!["name"]);
            Assert.Equal("Leder ruteplanleggingen.\nTo linjer.", (string?)root["work"]![0]!["summary"]);
            // A month-and-year start is written as a full date on the first day of that month.
            Assert.Equal("2019-03-01", (string?)root["work"]![0]!["startDate"]);
            Assert.Equal("Master", (string?)root["education"]![0]!["studyType"]);
            Assert.Equal(new[] { "C#", "SQL" }, root["skills"]!.AsArray().Select(s => (string?)s!["name"]));
            Assert.Equal("Norsk", (string?)root["languages"]![0]!["language"]);
        }
        finally
        {
            File.Delete(zip);
        }
    }

    [Fact]
    public void Linkedin_zip_entry_outside_the_extraction_folder_is_refused()
    {
        // The "../" entry name points above the extraction folder, so ReadFromZip must throw
        // InvalidDataException instead of writing it there.
        var zip = MakeZip(new() { ["../Profile.csv"] = "First Name\nKari\n" });
        try
        {
            Assert.Throws<InvalidDataException>(() => LinkedinCVConverter.ReadFromZip(zip));
        }
        finally
        {
            File.Delete(zip);
        }
    }

    private static void AssertPassesSchema(string json)
    {
        var result = new JsonValidationHelper().ValidateSchema(json);
        // Joins each schema error with its path into the failure message.
        Assert.True(result.IsValid, string.Join("; ", result.Errors.Select(e => e.Message + " at " + e.Path)));
    }

    private static string MakeZip(Dictionary<string, string> files)
    {
        // A GUID in the file name gives every test its own zip, so parallel runs do not collide.
        var path = Path.Combine(Path.GetTempPath(), $"linkedin_test_{Guid.NewGuid():N}.zip");
        // The archive is disposed when MakeZip returns, which finishes the file before the caller
        // opens it. Each entry's writer is disposed at the end of its loop pass, which flushes
        // that entry.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var file in files)
        {
            using var writer = new StreamWriter(archive.CreateEntry(file.Key).Open());
            writer.Write(file.Value);
        }

        return path;
    }
}
