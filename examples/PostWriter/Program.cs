// Writes a Facebook post and its image with Providers.AI:
//   dotnet run --project examples/PostWriter -- <vault-export.json> "<topic>" [image.png] [export password]
// It imports the vault export into this user's provider vault, writes the post through AiTaskManager
// (answering the AI's questions from the console; an empty answer lets the AI decide), prints the
// caption, image prompt, feeling and task log, then generates the image and writes it to a PNG file.
using Providers.AI;
using Providers.AI.Images;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: PostWriter <vault-export.json> \"<topic>\" [image.png] [export password]");
    return 2;
}

var vault = new AiProviderVaultService();
vault.Import(args[0], args.Length > 3 ? args[3] : null);
using var httpClient = new HttpClient();
var orchestrator = new AiOrchestratorService(vault, new AiModelCatalogService(vault, httpClient), new AiImageProcessor());
var manager = new AiTaskManager();
manager.QuestionAsked += (_, question) =>
{
    Console.WriteLine($"AI asks: {question.Question.Question}");
    Console.Write("> ");
    var line = Console.ReadLine();
    var field = question.Question.Fields.FirstOrDefault()?.Label ?? "Your answer";
    question.Response.TrySetResult(string.IsNullOrWhiteSpace(line)
        ? new AiUserAnswer { LetAiDecide = true }
        : new AiUserAnswer { Values = { [field] = line.Trim() } });
};

var options = new PostGenerationOptions(
    PageName: "Example Page",
    Topic: args[1],
    Tone: "Warm",
    Length: "Short (<100 words)",
    WritingStyle: "Engaging",
    AdditionalInstructions: string.Empty,
    TextProvider: AiTextProvider.ChatGPT);
try
{
    var post = await manager.RunAsync(
        "Write post",
        "Write a Facebook post and its image prompt",
        context => orchestrator.GeneratePostAndImagePromptAsync(options, context, context.CancellationToken));
    Console.WriteLine($"Caption: {post.Caption}");
    Console.WriteLine($"Image prompt: {post.ImagePrompt}");
    Console.WriteLine($"Feeling: {post.Feeling}");

    var image = await manager.RunAsync(
        "Generate image",
        "Generate the post image",
        context => orchestrator.GenerateImageBytesAsync(post.ImagePrompt, AiImageProvider.OpenAIImage, context.CancellationToken));
    var imagePath = Path.GetFullPath(args.Length > 2 ? args[2] : "post.png");
    File.WriteAllBytes(imagePath, image);
    Console.WriteLine($"Image: {imagePath} ({image.Length:N0} bytes)");
    return 0;
}
catch (Exception exception)
{
    Console.Error.WriteLine($"Failed: {exception.Message}");
    return 1;
}
finally
{
    Console.WriteLine("Task log:");
    foreach (var task in manager.Tasks)
    {
        Console.WriteLine($"- {task.Name}: {task.Status} {task.Error}");
        foreach (var message in task.Messages)
        {
            var content = message.Content.ReplaceLineEndings(" ");
            Console.WriteLine($"    [{message.Role}] {(content.Length > 160 ? content[..160] + "…" : content)}");
        }
    }
}
