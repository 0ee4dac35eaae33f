/*
 * Sends one fixed text prompt through a Google.GenAI client and prints the reply.
 */
using System.Threading.Tasks;
using Google.GenAI;
using Google.GenAI.Types;

public class GenerateContentSimpleText
{
    public static async Task main()
    {
        var client = new Client();
        var response = await client.Models.GenerateContentAsync(
            model: "gemini-3-flash-preview", contents: "Explain how AI works in a few words"
        );
        // Only the first part of the first candidate is printed.
        System.Console.WriteLine(response.Candidates[0].Content.Parts[0].Text);
    }
}
