namespace Providers.AI;

/// <summary>
/// Options for AI post generation.
/// </summary>
public sealed record PostGenerationOptions(
	string PageName,
	string Topic,
	string Tone,
	string Length,
	string WritingStyle,
	string AdditionalInstructions,
	AiTextProvider TextProvider,
	string EditableCaption = "",
	string PageConcept = "",
	string BasicImageConcept = "",
	bool StoryWritingMode = false,
	string ArticleContext = "",
	byte[]? ArticleReferenceImage = null,
	AiArticle? SourceArticle = null);
