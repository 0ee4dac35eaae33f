/*
 * Sends one request to the Gemini image model that pairs a text instruction with whichever of five
 * PNG files exist in the working directory. It then prints any returned text and writes any
 * returned image data to office.png. The prompt goes first in the parts list, and the images
 * follow in file-name order. All of these parts are packed into a single Content. The request asks
 * for both text and image output at a 16:9 aspect ratio and 2K size.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using Google.GenAI;
using Google.GenAI.Types;

namespace DevilFruit.CodeForReferenceOnly
{
    public class Example_MultiImageComposition
    {
        public static async Task Main()
        {
            var client = new Client();
            
            // Construct the parts list
            var parts = new List<Part>
            {
                new Part { Text = "An office group photo of these people, they are making funny faces." },
            };

            // Loading the images that are present
            string[] fileNames = { "person1.png", "person2.png", "person3.png", "person4.png", "person5.png" };
            // Missing files are skipped silently, so the request can carry from zero to five
            // images; if none are found, it goes out as text only.
            foreach (var file in fileNames)
            {
                if (System.IO.File.Exists(file))
                {
                    parts.Add(new Part
                    {
                        InlineData = new Blob { MimeType = "image/png", Data = System.IO.File.ReadAllBytes(file) }
                    });
                }
            }

            var contents = new List<Content> {
                new Content { Parts = parts }
            };

            // ResponseModalities is filled by a collection initializer, which adds the two values
            // to the list the config already holds rather than assigning a new list.
            var response = await client.Models.GenerateContentAsync(
                model: "gemini-3-pro-image-preview",
                contents: contents,
                config: new GenerateContentConfig
                {
                    ResponseModalities = { "TEXT", "IMAGE" },
                    ImageConfig = new ImageConfig
                    {
                        AspectRatio = "16:9",
                        ImageSize = "2K"
                    }
                }
            );

            // Parse the response
            foreach (var candidate in response.Candidates)
            {
                foreach (var part in candidate.Content.Parts)
                {
                    // A part with non-empty text is printed and is not checked for image data, so
                    // only parts without text reach the image branch.
                    if (!string.IsNullOrEmpty(part.Text))
                    {
                        Console.WriteLine("AI Message: " + part.Text);
                    }
                    else if (part.InlineData != null)
                    {
                        // The write runs on a thread-pool thread through Task.Run, and awaiting it
                        // keeps the parts handled one after another in order.
                        byte[] imageBytes = part.InlineData.Data;
                        
                        // Save asynchronously
                        await Task.Run(() => System.IO.File.WriteAllBytes("office.png", imageBytes));
                        Console.WriteLine("Image successfully composed and saved to office.png");
                    }
                }
            }
        }
    }
}
