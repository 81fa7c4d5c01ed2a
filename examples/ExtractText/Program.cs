using Synenia.Mail.AttachmentExtractor;

// Prints the extraction status and text of one file:
//   dotnet run --project examples/ExtractText -- <file>
if (args.Length != 1)
{
    Console.Error.WriteLine("Usage: ExtractText <file>");
    return 2;
}

await using var file = File.OpenRead(args[0]);
var result = await new AttachmentTextExtractor().ExtractAsync(file, Path.GetFileName(args[0]), contentType: null);
Console.WriteLine(result.Reason is null ? $"Status: {result.Status}" : $"Status: {result.Status} ({result.Reason})");
Console.WriteLine(result.Text);
return result.Status is ExtractionStatus.Ok or ExtractionStatus.Empty ? 0 : 1;
