/*
 * Declares the generation operations the rest of the program calls, each taking the provider to
 * use as an argument. Text work takes an AiTextProvider and mostly accepts an optional
 * AiTaskContext, while image bytes come from GenerateImageBytesAsync with an AiImageProvider and
 * no task context. Results come back as GeneratedPostContent, RssArticlePostSuggestions, plain
 * strings or string lists.
 */
namespace Providers.AI;

public interface IAiProviderRouter
{
    /// <summary>
    /// This overload takes topic and tone directly and no task context; the next overload takes
    /// everything through PostGenerationOptions.
    /// </summary>
    Task<GeneratedPostContent> GeneratePostAndImagePromptAsync(
        string topic,
        string tone,
        AiTextProvider textProvider,
        CancellationToken cancellationToken = default);

    Task<GeneratedPostContent> GeneratePostAndImagePromptAsync(
        PostGenerationOptions options,
        AiTaskContext? taskContext = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds post content around an existing image, passed as PNG bytes together with the usual
    /// options.
    /// </summary>
    Task<GeneratedPostContent> GenerateImagePostContentAsync(
        PostGenerationOptions options,
        byte[] originImagePng,
        AiTaskContext? taskContext = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Existing topics and posts are given as plain string lists alongside the page name, id and
    /// concept.
    /// </summary>
    Task<IReadOnlyList<string>> SuggestPageTopicsAsync(
        string pageName,
        string pageId,
        string pageConcept,
        IReadOnlyList<string> existingTopics,
        IReadOnlyList<string> existingPosts,
        AiTextProvider textProvider,
        AiTaskContext? taskContext = null,
        CancellationToken cancellationToken = default);

    Task<string> RewritePageConceptAsync(
        string pageName,
        string existingConcept,
        IReadOnlyList<string> existingPosts,
        AiTextProvider textProvider,
        AiTaskContext? taskContext = null,
        CancellationToken cancellationToken = default);

    Task<string> DefineWritingStyleAsync(
        string styleName,
        string existingDefinition,
        AiTextProvider textProvider,
        AiTaskContext? taskContext = null,
        CancellationToken cancellationToken = default);

    Task<string> DefinePostToneAsync(
        string toneName,
        string existingDefinition,
        AiTextProvider textProvider,
        AiTaskContext? taskContext = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// basicImageConcept comes after the cancellation token, so a caller must name it or pass a
    /// token first to set it.
    /// </summary>
    Task<string> GenerateImagePromptFromCaptionAsync(
        string caption,
        AiTextProvider textProvider,
        AiTaskContext? taskContext = null,
        CancellationToken cancellationToken = default,
        string basicImageConcept = "");

    /// <summary>
    /// The reference image is nullable, so an article can be handled without one.
    /// </summary>
    Task<RssArticlePostSuggestions> SuggestRssArticlePostAsync(
        AiArticle article,
        string articleContext,
        byte[]? articleReferenceImage,
        AiTextProvider textProvider,
        AiTaskContext? taskContext = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// One method serves both text and image instructions, switched by forImage, and also receives
    /// the instructions currently in use.
    /// </summary>
    Task<string> SuggestRssArticleInstructionsAsync(
        AiArticle article,
        bool forImage,
        string currentInstructions,
        string articleContext,
        byte[]? articleReferenceImage,
        AiTextProvider textProvider,
        AiTaskContext? taskContext = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Aspect ratio defaults to the string "3:2"; every parameter after the token is optional, so
    /// callers usually set them by name.
    /// </summary>
    Task<byte[]> GenerateImageBytesAsync(
        string imagePrompt,
        AiImageProvider imageProvider,
        CancellationToken cancellationToken = default,
        string aspectRatio = "3:2",
        string basicImageConcept = "",
        byte[]? referenceImageBytes = null,
        string imageStyle = "",
        bool referenceImageIsStyleReference = false);

    Task<string> DefineImageStyleAsync(
        string styleName,
        string existingDefinition,
        AiTextProvider textProvider,
        AiTaskContext? taskContext = null,
        CancellationToken cancellationToken = default);
}
