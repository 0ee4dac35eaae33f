using System.Collections.Generic;
using System.Threading.Tasks;
using Google.GenAI;
using Google.GenAI.Types;

namespace DevilFruit.WorkerClasses
{
    /// <summary>
    /// Worker class for generating images using text prompt and reference image with Gemini API
    /// Uses the API key directly without relying on environment variables
    /// </summary>
    public class ImageTextToImageWorker
    {
        /// <summary>
        /// The key is passed straight to the client, so an empty or invalid key only fails when the
        /// request is sent.
        /// </summary>
        private readonly string _apiKey;

        public ImageTextToImageWorker(string apiKey)
        {
            _apiKey = apiKey;
        }

        public async Task<byte[]> GenerateAsync(string promptText, byte[] referenceImageBytes, string aspectRatio, string resolution)
        {
            // A new client is created on every call; nothing is cached between generations.
            var client = new Client(apiKey: _apiKey);

            // Construct the parts list - combining text and image
            var parts = new List<Part>
            {
                new Part { Text = promptText },
                new Part { InlineData = new Blob { MimeType = "image/png", Data = referenceImageBytes } }
            };

            // Structure the request content
            var contents = new List<Content> {
                new Content { Parts = parts }
            };

            var config = new GenerateContentConfig {
                ResponseModalities = new List<string> { "TEXT", "IMAGE" },
                ImageConfig = new ImageConfig {
                    AspectRatio = aspectRatio,
                    ImageSize = resolution
                }
            };

            var response = await client.Models.GenerateContentAsync("gemini-3-pro-image-preview", contents, config);

            // Parse the response
            return ExtractImageBytes(response);
        }

        /// <summary>
        /// Helper method to extract image bytes from the API response
        /// </summary>
        private static byte[] ExtractImageBytes(GenerateContentResponse? response)
        {
            // Null means the response carried no image, for example when only text came back;
            // callers must check for it.
            if (response?.Candidates == null)
                return null;

            foreach (var candidate in response.Candidates)
            {
                if (candidate.Content?.Parts == null)
                    continue;

                foreach (var part in candidate.Content.Parts)
                {
                    // Check if the part contains image data
                    if (part.InlineData?.Data != null)
                    {
                        return part.InlineData.Data;
                    }
                }
            }

            return null;
        }
    }
}
