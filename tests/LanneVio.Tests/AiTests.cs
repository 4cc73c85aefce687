/*
 * Tests the four HTTP chat clients through a handler that records the outgoing request and answers
 * with a fixed status and JSON body. Each test then checks the headers, the address, the request
 * JSON and the parsed result. A theory gives every client the same 429 answer and expects a failed
 * result that carries the status. A fake assistant drives the CV manipulator panel to check which
 * instruction, source and tone it sends and how it shows the answer. The last test covers failure
 * texts and the generated-content notice.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using LanneVio.Abstractions;
using LanneVio.Ai;
using LanneVio.Modules.AiCvManipulator;
using LanneVio.SharedResources;
using Xunit;

namespace LanneVio.Tests;

// Windows Forms controls under Mono must not be built on two threads at once.
[Collection("WinForms")]
public class AiTests
{
    /// <summary>Records the request and answers with a fixed status and body.</summary>
    private sealed class RecordingHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Kept so that tests can check the headers and the address after the call.
        /// </summary>
        public HttpRequestMessage? Request { get; private set; }
        public JsonNode? Body { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Request = request;
            // Every client under test posts JSON, so the content is read and parsed here for the
            // body assertions.
            Body = JsonNode.Parse(await request.Content!.ReadAsStringAsync());
            // Every request gets the same status and body, whatever it contains.
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }

    /// <summary>
    /// Records each call's arguments and always returns the fixed result, so no service is
    /// contacted.
    /// </summary>
    private sealed class FakeAssistant(AiRewriteResult result) : IAiRewriteAssistant
    {
        /// <summary>
        /// The tuple fields line up with jdText, resumeJson and tone, in that order.
        /// </summary>
        public List<(string Instruction, string Source, string Tone)> Calls { get; } = new();

        public Task<AiRewriteResult> GenerateRewriteInsightAsync(string jdText, string resumeJson, string tone, CancellationToken cancellationToken = default)
        {
            Calls.Add((jdText, resumeJson, tone));
            return Task.FromResult(result);
        }
    }

    [Fact]
    public async Task OpenAi_client_sends_chat_completions_with_bearer_key_and_reads_choice_and_usage()
    {
        // completion_tokens is a string in this body yet is expected as 2 below, so the client
        // must also read numeric strings as token counts.
        var handler = new RecordingHandler(HttpStatusCode.OK,
            "{\"choices\":[{\"message\":{\"content\":\"hi\"},\"finish_reason\":\"stop\"}],\"usage\":{\"prompt_tokens\":3,\"completion_tokens\":\"2\",\"total_tokens\":5}}");

        var result = await OpenAiCompatibleChatClient.SendAsync(new HttpClient(handler), new OpenAiCompatibleChatRequest
        {
            Endpoint = "http://localhost/v1/chat/completions",
            ApiKey = "k",
            Model = "m",
            SystemInstruction = "sys",
            UserPrompt = "user",
            MaxTokens = 10,
            ResponseFormat = new JsonObject { ["type"] = "json_object" }
        });

        // With no ApiKeyHeaderName set, the key is sent as Bearer authorization.
        Assert.Equal("Bearer k", handler.Request!.Headers.Authorization!.ToString());
        Assert.Equal("m", (string?)handler.Body!["model"]);
        Assert.Equal("system", (string?)handler.Body["messages"]![0]!["role"]);
        Assert.Equal("user", (string?)handler.Body["messages"]![1]!["content"]);
        Assert.Equal(10, (int?)handler.Body["max_tokens"]);
        Assert.Equal("json_object", (string?)handler.Body["response_format"]!["type"]);
        // A single tuple compare checks content, finish reason and all three token counts.
        Assert.Equal(("hi", "stop", 3, 2, 5), (result.Content, result.FinishReason, result.PromptTokens, result.CompletionTokens, result.TotalTokens));
    }

    [Fact]
    public async Task Azure_request_puts_the_deployment_in_the_address_and_the_key_in_an_api_key_header()
    {
        // This body has no finish reason or usage, and the test checks only the content.
        var handler = new RecordingHandler(HttpStatusCode.OK, "{\"choices\":[{\"message\":{\"content\":\"ok\"}}]}");

        var result = await OpenAiCompatibleChatClient.SendAsync(new HttpClient(handler), new OpenAiCompatibleChatRequest
        {
            Endpoint = OpenAiCompatibleChatClient.BuildAzureChatCompletionsEndpoint("http://localhost/", "dep"),
            ApiKey = "k",
            ApiKeyHeaderName = "api-key",
            Model = "dep",
            IncludeModel = false,
            SystemInstruction = "s",
            UserPrompt = "u"
        });

        Assert.Equal("http://localhost/openai/deployments/dep/chat/completions?api-version=2024-10-21", handler.Request!.RequestUri!.ToString());
        // The key goes only into the named header, and the Authorization header stays empty.
        Assert.Equal("k", handler.Request.Headers.GetValues("api-key").Single());
        Assert.Null(handler.Request.Headers.Authorization);
        Assert.Null(handler.Body!["model"]);
        Assert.Equal("ok", result.Content);
    }

    [Fact]
    public async Task Anthropic_client_sends_messages_with_version_header_and_reads_the_first_text_block()
    {
        var handler = new RecordingHandler(HttpStatusCode.OK, "{\"content\":[{\"type\":\"text\",\"text\":\"svar\"}]}");

        var result = await AnthropicMessagesClient.SendAsync(new HttpClient(handler), new AnthropicMessagesRequest
        {
            Endpoint = "http://localhost/v1/messages",
            ApiKey = "k",
            Model = "claude",
            SystemInstruction = "sys",
            UserPrompt = "user",
            MaxTokens = 900
        });

        Assert.Equal("k", handler.Request!.Headers.GetValues("x-api-key").Single());
        // The version header must be sent alongside the key header.
        Assert.Equal("2023-06-01", handler.Request.Headers.GetValues("anthropic-version").Single());
        // The system instruction sits at the top level of the body, while the user prompt is the
        // first message.
        Assert.Equal("sys", (string?)handler.Body!["system"]);
        Assert.Equal(900, (int?)handler.Body["max_tokens"]);
        Assert.Equal("user", (string?)handler.Body["messages"]![0]!["content"]);
        Assert.True(result.IsSuccessStatusCode);
        Assert.Equal("svar", result.Content);
    }

    [Fact]
    public async Task Gemini_client_posts_to_the_model_address_with_the_key_and_reads_candidate_and_usage()
    {
        var handler = new RecordingHandler(HttpStatusCode.OK,
            "{\"candidates\":[{\"content\":{\"parts\":[{\"text\":\"g\"}]},\"finishReason\":\"STOP\"}],\"usageMetadata\":{\"promptTokenCount\":4,\"candidatesTokenCount\":1,\"totalTokenCount\":5}}");

        // The key contains a space so that the test can check it is escaped in the query.
        var result = await GeminiGenerateContentClient.SendAsync(new HttpClient(handler), new GeminiGenerateContentRequest
        {
            BaseEndpoint = "http://localhost/models/",
            ApiKey = "a b",
            Model = "gemini",
            Prompt = "p"
        });

        // The model name and ":generateContent" are appended to the base address, and the key
        // appears escaped as a%20b in the query.
        Assert.Equal("http://localhost/models/gemini:generateContent?key=a%20b", handler.Request!.RequestUri!.AbsoluteUri);
        Assert.Equal("p", (string?)handler.Body!["contents"]![0]!["parts"]![0]!["text"]);
        // The request sets no token limit, so 1200 is the client's own default for
        // maxOutputTokens.
        Assert.Equal(1200, (int?)handler.Body["generationConfig"]!["maxOutputTokens"]);
        // finishReason, promptTokenCount, candidatesTokenCount and totalTokenCount map to
        // FinishReason, PromptTokens, CompletionTokens and TotalTokens.
        Assert.Equal(("g", "STOP", 4, 1, 5), (result.Content, result.FinishReason, result.PromptTokens, result.CompletionTokens, result.TotalTokens));
    }

    [Fact]
    public async Task Ollama_client_sends_a_non_streaming_generate_and_reads_the_response()
    {
        var handler = new RecordingHandler(HttpStatusCode.OK, "{\"response\":\"o\",\"done\":true}");

        var result = await OllamaGenerateClient.SendAsync(new HttpClient(handler), new OllamaGenerateRequest
        {
            Endpoint = "http://localhost/api/generate",
            Model = "llama",
            Prompt = "p"
        });

        // stream false asks for one whole answer instead of a stream of parts.
        Assert.Equal(("llama", "p", false), ((string?)handler.Body!["model"], (string?)handler.Body["prompt"], (bool?)handler.Body["stream"]));
        Assert.Equal("o", result.ResponseText);
    }

    [Theory]
    [InlineData("openai")]
    [InlineData("anthropic")]
    [InlineData("gemini")]
    [InlineData("ollama")]
    public async Task An_http_error_is_returned_as_a_failed_result_with_its_status_code(string client)
    {
        // Every client gets a 429 with an error body and must return a failed result rather than
        // throw.
        var http = new HttpClient(new RecordingHandler((HttpStatusCode)429, "{\"error\":\"slow down\"}"));

        (bool Success, int StatusCode) result = client switch
        {
            "openai" => Pick(await OpenAiCompatibleChatClient.SendAsync(http, new OpenAiCompatibleChatRequest { Endpoint = "http://localhost/", ApiKey = "k", SystemInstruction = "s", UserPrompt = "u" })),
            "anthropic" => Pick(await AnthropicMessagesClient.SendAsync(http, new AnthropicMessagesRequest { Endpoint = "http://localhost/", ApiKey = "k", Model = "m", SystemInstruction = "s", UserPrompt = "u" })),
            "gemini" => Pick(await GeminiGenerateContentClient.SendAsync(http, new GeminiGenerateContentRequest { BaseEndpoint = "http://localhost/", ApiKey = "k", Model = "m", Prompt = "p" })),
            _ => Pick(await OllamaGenerateClient.SendAsync(http, new OllamaGenerateRequest { Endpoint = "http://localhost/", Model = "m", Prompt = "p" }))
        };

        Assert.Equal((false, 429), result);
    }

    private static (bool, int) Pick(OpenAiCompatibleChatResult r) => (r.IsSuccessStatusCode, r.StatusCode);
    private static (bool, int) Pick(AnthropicMessagesResult r) => (r.IsSuccessStatusCode, r.StatusCode);
    private static (bool, int) Pick(GeminiGenerateContentResult r) => (r.IsSuccessStatusCode, r.StatusCode);
    private static (bool, int) Pick(OllamaGenerateResult r) => (r.IsSuccessStatusCode, r.StatusCode);

    /// <summary>
    /// Runs once with a plain-text answer and once with a JSON answer, because the panel marks the
    /// two differently.
    /// </summary>
    [Theory]
    [InlineData("Profile\r\nSenior developer.", false)]
    [InlineData("{\"basics\":{\"name\":\"Ada\"}}", true)]
    public async Task Cv_manipulator_runs_the_first_preset_over_the_cv_and_shows_the_answer_with_the_notice(string answer, bool isJson)
    {
        var assistant = new FakeAssistant(new AiRewriteResult(true, answer));
        using var panel = new AiAssistedCvManipulatorPanel(assistant);
        AiRewriteResult? completed = null;
        panel.ExecutionCompleted += (_, result) => completed = result;
        // The source is a JSON CV and is passed to the assistant unchanged.
        panel.SourceText = "{\"basics\":{\"name\":\"Ada\"}}";

        await panel.ExecuteAsync();

        // Reads the presets file placed next to the test binaries; the expected instruction is the
        // first array entry's "instruction".
        var presets = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, Filenames.AiCvManipulatorInstructionPresetsFileName)))!.AsArray();
        var call = Assert.Single(assistant.Calls);
        Assert.Equal(((string?)presets[0]!["instruction"], panel.SourceText, AiPromptTones.AiAssistedCvManipulator), (call.Instruction, call.Source, call.Tone));
        var shown = panel.Controls.Find("resultTextBox", true).Single().Text;
        // A JSON answer is marked with a meta flag inside the JSON, while a text answer is shown
        // with the notice in front.
        if (isJson)
        {
            Assert.Equal(true, (bool?)JsonNode.Parse(shown)!["meta"]!["lannevioGeneratedWithAi"]);
        }
        else
        {
            Assert.StartsWith(Resource1.AiShared_GeneratedContentNotice, shown);
        }

        // In both cases the status label shows the notice, while the completed event carries the
        // raw answer without it.
        Assert.Equal(Resource1.AiShared_GeneratedContentNotice, panel.Controls.Find("statusLabel", true).Single().Text);
        Assert.Equal(answer, completed?.Content);
    }

    [Fact]
    public void Message_formatter_names_known_failures_formats_others_and_adds_the_notice_once()
    {
        // A known failure code is matched after trimming its spaces and returned as its own
        // localized text, ignoring the format.
        Assert.Equal(Resource1.AiShared_Error_MissingApiKey, AiOperationMessageFormatter.FormatFailure(" missing-api-key ", "failed: {0}"));
        // An unknown code is inserted into {0}, and null becomes the unknown-error text.
        Assert.Equal("failed: http-500", AiOperationMessageFormatter.FormatFailure("http-500", "failed: {0}"));
        Assert.Equal("failed: " + Resource1.Msg_UnknownError, AiOperationMessageFormatter.FormatFailure(null, "failed: {0}"));

        var once = AiOperationMessageFormatter.PrependGeneratedContentNotice("text");
        Assert.StartsWith(Resource1.AiShared_GeneratedContentNotice, once);
        // Prepending to text that already starts with the notice returns it unchanged, so the
        // notice appears only once.
        Assert.Equal(once, AiOperationMessageFormatter.PrependGeneratedContentNotice(once));
    }
}
