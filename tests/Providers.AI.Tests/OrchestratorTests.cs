/*
 * Runs each AiOrchestratorService job as a managed task and checks both the returned content and
 * the task's message log. The server's replies echo the model, the topic and any attached image
 * size, so a string such as "caption for Autumn leaves (gemini-2.5-flash)" shows which model
 * answered and what reached the request. Every run reimports the vault first, so an optional vault
 * change applies only to that run.
 */
using System.Text;
using Providers.AI.Images;

namespace Providers.AI.Tests;

/// <summary>Every orchestrator job, run through AiTaskManager against the provider stand-in.</summary>
public sealed class OrchestratorTests(StandInFixture standIn) : IClassFixture<StandInFixture>
{
    /// <summary>
    /// A 300x200 PNG; replies mentioning "the attached 300x200 image" show that it reached the
    /// provider at that size.
    /// </summary>
    private static readonly byte[] ReferencePng = ProviderTests.Png(300, 200);
    /// <summary>
    /// The post-from-options test expects this article's title to appear as JSON in the user
    /// message.
    /// </summary>
    private static readonly AiArticle Article = new() { FeedName = "Nature Daily", Title = "Oaks turn early", Url = "https://example.org/oaks", Categories = ["nature"] };
    /// <summary>
    /// xUnit creates a new instance for each test, so Tasks holds only the current test's runs.
    /// </summary>
    private readonly AiTaskManager manager = new();

    /// <summary>
    /// Reimports the vault with the optional change, then builds the orchestrator from a fresh
    /// vault service and a catalog that uses the fixture's HttpClient. It runs the job as a managed
    /// task and returns the result with the last task record. The record is read after the run has
    /// been awaited, so it shows the final status.
    /// </summary>
    private async Task<(T Result, AiTaskRecord Task)> RunAsync<T>(Func<AiOrchestratorService, AiTaskContext, Task<T>> job, Action<AiProviderVaultDocument>? change = null)
    {
        var vault = new AiProviderVaultService();
        standIn.ImportVault(change);
        var orchestrator = new AiOrchestratorService(vault, new AiModelCatalogService(vault, standIn.Http), new AiImageProcessor());
        var result = await manager.RunAsync("job", "Run an orchestrator job", context => job(orchestrator, context));
        return (result, manager.Tasks.Last());
    }

    /// <summary>
    /// Page name and style values are fixed, so each test varies only the topic and the text
    /// provider.
    /// </summary>
    private static PostGenerationOptions Options(string topic, AiTextProvider provider) => new("Page", topic, "Warm", "Medium", "Engaging", string.Empty, provider);

    /// <summary>
    /// Requires a successful task and at least one message for each given role. With no roles
    /// given, it checks the four roles a text request is expected to log.
    /// </summary>
    private static void AssertLogged(AiTaskRecord task, params string[] roles)
    {
        Assert.Equal(AiTaskStatus.Succeeded, task.Status);
        foreach (var role in roles.Length == 0 ? ["System", "User", "Assistant", "Progress"] : roles)
        {
            Assert.Contains(task.Messages, message => message.Role == role);
        }
    }

    [Fact]
    public async Task ShortcutWritesAPostWithTheTaskLog()
    {
        // This overload receives no task context, yet AssertLogged still finds every role, so
        // logging reaches the running task without the context being passed in.
        var (post, task) = await RunAsync((orchestrator, context) => orchestrator.GeneratePostAndImagePromptAsync("Autumn leaves in the park", "Warm", AiTextProvider.Anthropic, context.CancellationToken));

        Assert.Equal("caption for Autumn leaves in the park (claude-sonnet-4-5)", post.Caption);
        Assert.Equal("imagePrompt for Autumn leaves in the park (claude-sonnet-4-5)", post.ImagePrompt);
        Assert.Equal("feeling for Autumn leaves in the park (claude-sonnet-4-5)", post.Feeling);
        // No article is involved, so SuggestedTopic stays empty and no article details go into the
        // prompt.
        Assert.Empty(post.SuggestedTopic);
        AssertLogged(task);
        Assert.Contains(task.Messages, message => message.Role == "Progress" && message.Content == "Sending request to Anthropic/claude-sonnet-4-5.");
        Assert.DoesNotContain(task.Messages, message => message.Content.Contains("Article source details"));
    }

    [Fact]
    public async Task PostFromOptionsReadsTheArticleAndItsReferenceImage()
    {
        // Article text, a reference image and the source article should all reach the request. The
        // caption names the image size, and the user message holds the article JSON and the
        // article text.
        var options = Options("Autumn leaves", AiTextProvider.Gemini) with { ArticleContext = "Oak leaves fell early.", ArticleReferenceImage = ReferencePng, SourceArticle = Article };

        var (post, task) = await RunAsync((orchestrator, context) => orchestrator.GeneratePostAndImagePromptAsync(options, context, context.CancellationToken));

        Assert.Equal("caption for Autumn leaves (gemini-2.5-flash), with the attached 300x200 image", post.Caption);
        AssertLogged(task);
        Assert.Contains(task.Messages, message => message.Role == "User" && message.Content.Contains("\"title\":\"Oaks turn early\"") && message.Content.Contains("Oak leaves fell early."));
    }

    [Theory]
    [InlineData("the spring vegetable beds", "User clarification: the spring vegetable beds")]
    [InlineData(null, "Use your best judgment")]
    public async Task ClarifyingQuestionIsAnsweredThroughTheEvent(string? answer, string clarification)
    {
        AiUserQuestion? asked = null;
        // The handler answers at once through the question's Response source. A null answer sets
        // LetAiDecide; otherwise the text is stored under "Your answer". Each case's wording is
        // expected in a later user message.
        manager.QuestionAsked += (_, question) =>
        {
            asked = question.Question;
            question.Response.SetResult(answer is null ? new AiUserAnswer { LetAiDecide = true } : new AiUserAnswer { Values = { ["Your answer"] = answer } });
        };

        // Asking Groq about the topic Gardening makes the server pose a clarifying question, which
        // is logged under the "AI question" role.
        var (post, task) = await RunAsync((orchestrator, context) => orchestrator.GeneratePostAndImagePromptAsync(Options("Gardening", AiTextProvider.Groq), context, context.CancellationToken));

        Assert.Equal("Which side of Gardening should the post be about?", asked?.Question);
        Assert.Equal("caption for Gardening (llama-3.3-70b-versatile)", post.Caption);
        AssertLogged(task, "AI question");
        Assert.Contains(task.Messages, message => message.Role == "User" && message.Content.Contains(clarification));
    }

    [Fact]
    public async Task ImagePostIsWrittenFromTheResizedOriginImage()
    {
        // A 400x2000 origin image is capped at height 1024, so the width becomes 400 × 1024 / 2000
        // = 204.8, which the caption reports as 205.
        var (post, task) = await RunAsync((orchestrator, context) => orchestrator.GenerateImagePostContentAsync(Options("", AiTextProvider.ChatGPT), ProviderTests.Png(400, 2000), context, context.CancellationToken));

        Assert.EndsWith("(gpt-4o), with the attached 205x1024 image", post.Caption);
        AssertLogged(task);
        // An empty image array is rejected with ArgumentException; this call leaves the
        // cancellation token at its default.
        await Assert.ThrowsAsync<ArgumentException>(() => RunAsync((orchestrator, context) => orchestrator.GenerateImagePostContentAsync(Options("x", AiTextProvider.ChatGPT), [], context)));
    }

    [Fact]
    public async Task PageTopicsAreReadFromTheJsonArray()
    {
        // Each topic names llama-3.3-70b-versatile, the model expected for Mistral under the
        // imported vault. Only the count of three and the model tag are checked.
        var (topics, task) = await RunAsync((orchestrator, context) => orchestrator.SuggestPageTopicsAsync("Page", "123", "A nature page", ["Birds"], ["First post"], AiTextProvider.Mistral, context, context.CancellationToken));

        Assert.Equal(3, topics.Count);
        Assert.All(topics, topic => Assert.Contains("(llama-3.3-70b-versatile)", topic));
        AssertLogged(task);
    }

    [Theory]
    [InlineData("concept", "Page name: Nature Page")]
    [InlineData("writing style", "Writing style name: Playful")]
    [InlineData("post tone", "Post tone name: Calm")]
    [InlineData("image style", "Image style name: Watercolour")]
    [InlineData("image prompt", "Create one detailed image-generation prompt")]
    public async Task DefinitionsAndPromptsAreWrittenByTheTextProvider(string job, string firstLine)
    {
        // Five jobs across five providers. Each reply echoes the model and the first line of the
        // prompt, which shows which job built the request.
        var (text, task) = await RunAsync((orchestrator, context) => job switch
        {
            "concept" => orchestrator.RewritePageConceptAsync("Nature Page", "", ["First post"], AiTextProvider.Cohere, context, context.CancellationToken),
            "writing style" => orchestrator.DefineWritingStyleAsync("Playful", "", AiTextProvider.DeepSeek, context, context.CancellationToken),
            "post tone" => orchestrator.DefinePostToneAsync("Calm", "Quiet and kind", AiTextProvider.OpenRouter, context, context.CancellationToken),
            "image style" => orchestrator.DefineImageStyleAsync("Watercolour", "", AiTextProvider.HuggingFace, context, context.CancellationToken),
            _ => orchestrator.GenerateImagePromptFromCaptionAsync("Leaves fall", AiTextProvider.Copilot, context, context.CancellationToken, "a red fox")
        });

        Assert.StartsWith($"llama-3.3-70b-versatile answers \"{firstLine}", text);
        AssertLogged(task);
    }

    [Fact]
    public async Task RssArticleSuggestionsFillEveryField()
    {
        // With article text and an image, all three fields are filled. The topic field also
        // reports the image size, so the image was sent.
        var (suggestions, task) = await RunAsync((orchestrator, context) => orchestrator.SuggestRssArticlePostAsync(Article, "Oak leaves fell early.", ReferencePng, AiTextProvider.ChatGPT, context, context.CancellationToken));

        Assert.EndsWith("(gpt-4o), with the attached 300x200 image", suggestions.EnglishTopic);
        Assert.StartsWith("postInstructions for", suggestions.PostInstructions);
        Assert.StartsWith("imageInstructions for", suggestions.ImageInstructions);
        AssertLogged(task);

        // A bare article with no text, no image and Author forced to null must still produce a
        // topic.
        var (bare, _) = await RunAsync((orchestrator, context) => orchestrator.SuggestRssArticlePostAsync(new AiArticle { Title = "Oaks turn early", Author = null! }, null, null, AiTextProvider.ChatGPT, context, context.CancellationToken));
        Assert.StartsWith("englishTopic for", bare.EnglishTopic);
    }

    [Theory]
    [InlineData(false, "Write editable editorial instructions")]
    [InlineData(true, "Write editable instructions for an original image")]
    public async Task RssArticleInstructionsAreSuggestedForTextAndImage(bool forImage, string firstLine)
    {
        // With Ollama as the provider in both cases, the text variant is answered by
        // llama-3.3-70b-versatile and the image variant by gpt-4o.
        var (text, task) = await RunAsync((orchestrator, context) => orchestrator.SuggestRssArticleInstructionsAsync(Article, forImage, "Keep it short.", "Oak leaves fell early.", forImage ? ReferencePng : null, AiTextProvider.Ollama, context, context.CancellationToken));

        Assert.StartsWith(forImage ? $"gpt-4o answers \"{firstLine}" : $"llama-3.3-70b-versatile answers \"{firstLine}", text);
        Assert.Equal(forImage, text.EndsWith("looking at the attached 300x200 image."));
        AssertLogged(task);
    }

    [Theory]
    [InlineData(AiImageProvider.OpenAIImage, 1536, 1024)]
    [InlineData(AiImageProvider.GoogleImage, 1024, 683)]
    public async Task ImagesAreGeneratedFromAReferenceImage(AiImageProvider provider, int width, int height)
    {
        // For 3:2, OpenAI returns 1536x1024 and Google returns 1024x683 (1024 × 2 / 3 = 682.67,
        // rounded). The vault change sets Gemini's default image model for this run only, and just
        // System, Progress and Assistant are required in the log.
        var (image, task) = await RunAsync(
            (orchestrator, context) => orchestrator.GenerateImageBytesAsync("a fox", provider, context.CancellationToken, "3:2", "autumn", ReferencePng, "ink"),
            document => document.DefaultImageModels["Gemini"] = "gemini-2.5-flash-image");

        Assert.Equal((width, height), ProviderTests.SizeOf(image));
        AssertLogged(task, "System", "Progress", "Assistant");
    }

    [Fact]
    public async Task VideoIsGeneratedThroughGemini()
    {
        // Only the provider, prompt and image are passed, so the video bytes echo the defaults:
        // 16:9, 10 seconds and 720p.
        var (video, task) = await RunAsync((orchestrator, context) => orchestrator.GenerateVideoBytesAsync(AiVideoProvider.GoogleGeminiOmni, "waves at dusk", ReferencePng, cancellationToken: context.CancellationToken));

        Assert.Contains("prompt: waves at dusk\naspectRatio: 16:9\ndurationSeconds: 10\nresolution: 720p", Encoding.UTF8.GetString(video));
        AssertLogged(task);
    }

    [Fact]
    public async Task EmptyTopicFailsBeforeAnyRequest()
    {
        // A whitespace-only topic throws before any message is logged. The task is still recorded
        // as Failed, with an error that names options.Topic.
        await Assert.ThrowsAsync<ArgumentException>(() => RunAsync((orchestrator, context) => orchestrator.GeneratePostAndImagePromptAsync(" ", "Warm", AiTextProvider.ChatGPT, context.CancellationToken)));

        var task = manager.Tasks.Single();
        Assert.Equal(AiTaskStatus.Failed, task.Status);
        Assert.Contains("options.Topic", task.Error);
        Assert.Empty(task.Messages);
    }
}
