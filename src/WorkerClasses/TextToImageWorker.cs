/*
 * Sends a text prompt to the Gemini image model using the API key given at construction, and
 * returns the bytes of the first image in the reply, or null if there is none. GenerateAsync
 * builds a one-part request and asks for both text and image output at the caller's aspect ratio
 * and size. It then hands the response to ExtractImageBytes, which walks the candidates and their
 * parts in order.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Google.GenAI;
using Google.GenAI.Types;

namespace DevilFruit.WorkerClasses
{
    /// <summary>
    /// Worker class for generating images using text prompt only with Gemini API
    /// Uses the API key directly without relying on environment variables
    /// </summary>
    public class TextToImageWorker
    {
        private readonly string _apiKey;

        public TextToImageWorker(string apiKey)
        {
            _apiKey = apiKey;
        }

        public async Task<byte[]> GenerateAsync(string promptText, string aspectRatio, string resolution)
        {
            // A new client is built from the stored key on every call; the key is the only state
            // the worker keeps between calls.
            var client = new Client(apiKey: _apiKey);

            // Text-only content structure
            var contents = new List<Content> {
                new Content {
                    Parts = new List<Part> {
                        new Part { Text = promptText }
                    }
                }
            };

            // Aspect ratio and resolution are passed on unchanged, so the caller must supply
            // values the service accepts, for example "16:9" and "2K".
            var config = new GenerateContentConfig {
                ResponseModalities = new List<string> { "TEXT", "IMAGE" },
                ImageConfig = new ImageConfig {
                    AspectRatio = aspectRatio,
                    ImageSize = resolution
                }
            };

            var response = await client.Models.GenerateContentAsync("gemini-3-pro-image-preview", contents, config);

            return ExtractImageBytes(response);
        }

        /// <summary>
        /// Helper method to extract image bytes from the API response
        /// </summary>
        private static byte[] ExtractImageBytes(GenerateContentResponse? response)
        {
            // A null response or a null candidate list gives null instead of throwing.
            if (response?.Candidates == null)
                return null;

            foreach (var candidate in response.Candidates)
            {
                // A candidate without content or parts is skipped rather than ending the search.
                if (candidate.Content?.Parts == null)
                    continue;

                foreach (var part in candidate.Content.Parts)
                {
                    // Text parts carry no inline data and are passed over. The first part holding
                    // data is returned, and any later images are ignored.
                    if (part.InlineData?.Data != null)
                    {
                        return part.InlineData.Data;
                    }
                }
            }

            // Null here means no image came back, for example when the reply held only text.
            return null;
        }
    }
}
