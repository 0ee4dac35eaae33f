/*
 * Sends one text prompt and one reference image, under a system instruction, to a Gemini model
 * through the Google.GenAI client and returns the reply text. The constructor builds one client
 * from the API key, and each GenerateAsync call validates its inputs, packs them into a single
 * user turn and awaits one generation request.
 */
using Google.GenAI;
using Google.GenAI.Types;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

public class ImageTextToTextWorker
{
    private readonly string _apiKey;
    private readonly Client _client;

    public ImageTextToTextWorker(string apiKey)
    {
        // A null, empty or whitespace key throws here, before any client is created.
        _apiKey = !string.IsNullOrWhiteSpace(apiKey) ? apiKey : throw new ArgumentException("API key is required.", nameof(apiKey));
        _client = new Client(apiKey: _apiKey);
    }

    public async Task<string> GenerateAsync(
        string userPrompt, 
        string systemInstruction, 
        byte[] referenceImageBytes,
        string selectedModel,
        double selectedTemperature)
    {
        if (string.IsNullOrWhiteSpace(userPrompt))
            throw new ArgumentException("User prompt is required.", nameof(userPrompt));
        if (string.IsNullOrWhiteSpace(systemInstruction))
            throw new ArgumentException("System instruction is required.", nameof(systemInstruction));
        if (referenceImageBytes == null || referenceImageBytes.Length == 0)
            throw new ArgumentException("Reference image bytes are required.", nameof(referenceImageBytes));

        // A null or empty model name falls back to gemini-2.5-pro; a whitespace name is passed
        // through unchanged.
        string modelName = string.IsNullOrEmpty(selectedModel) ? "gemini-2.5-pro" : selectedModel;
        
        List<Content> contents = new List<Content>
        {
            new Content
            {
                // Text comes before the image in the one user turn; the bytes are labelled
                // image/png whatever they hold, so callers pass PNG data.
                Parts = new List<Part>
                {
                    new Part { Text = userPrompt },
                    new Part
                    {
                        InlineData = new Blob
                        {
                            MimeType = "image/png",
                            Data = referenceImageBytes
                        }
                    }
                }
            }
        };

        GenerateContentConfig generateContentConfig = new GenerateContentConfig
        {
            Temperature = selectedTemperature,
            ThinkingConfig = new ThinkingConfig
            {
                ThinkingBudget = -1
            },
            SystemInstruction = new Content
            {
                Parts = new List<Part>
                {
                    new Part { Text = systemInstruction }
                }
            }
        };

        GenerateContentResponse response = await _client.Models.GenerateContentAsync(
            model: modelName,
            contents: contents,
            config: generateContentConfig
        );

        // Only the first part of the first candidate is read; the null-conditional chain gives
        // null when the response, candidate list, content or parts are null.
        return response?.Candidates?[0]?.Content?.Parts?[0]?.Text;
    }
}
