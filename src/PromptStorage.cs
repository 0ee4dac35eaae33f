using Rhino;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DevilFruit
{
    /// <summary>
    /// Handles persistent storage and retrieval of prompts using PersistentSettings
    /// </summary>
    public class PromptStorage
    {
        /// <summary>
        /// Each prompt is stored under this prefix plus its name, for example "Prompt_Sunset"; the
        /// names themselves live in one '|'-joined index string.
        /// </summary>
        private const string PromptPrefix = "Prompt_";
        private const string PromptIndexKey = "PromptNames";
        private const string DefaultPromptName = "Architectural Rendering - example prompt";
        private const string DefaultPromptText = "Create an image of an exterior architectural design that exactly replicates the composition and camera angle of the provided reference image. Do not change the framing, perspective, or positioning—strictly follow the original viewpoint and layout. Maintain identical spatial relationships and proportions as in the reference image.\n\nThe architecture reflects a **Contemporary Scandinavian** style blending modern minimalism with traditional rustic cabin aesthetics. The design prioritizes integration with the landscape, utilizing clean lines and an understated profile to sit consistently within the rugged terrain.\n\n**Materials and Color Tones**\nThe structure relies heavily on natural materials. The facade is clad in vertical **wood siding stained in a deep charcoal black**, which contrasts texturally with the **weathered silver-gray wooden roof**. Expansive floor-to-ceiling **glass panels** provide transparency and reflect the outdoors. The spacious deck is made of **light blonde timber**, adding warmth.\n\n**Light Condition**\nThe scene is illuminated by **bright, crisp natural daylight**. The lighting suggests a clear day, casting distinct shadows from the pine trees across the textured forest floor. The sun highlights the grain of the wooden exterior while leaving the recessed porch area in cool, welcoming shadow.";

        private readonly PersistentSettings _settings;

        /// <summary>
        /// Initializes a new instance of the PromptStorage class
        /// </summary>
        /// <param name="settings">PersistentSettings instance for storage</param>
        public PromptStorage(PersistentSettings settings)
        {
            // If no names are indexed, the example prompt is seeded, so a user who deletes every
            // prompt gets it back on the next construction.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            
            // Seed default prompt if none exist
            if (GetPromptNames().Count == 0)
            {
                SavePrompt(DefaultPromptName, DefaultPromptText);
            }
        }

        /// <summary>
        /// Gets all saved prompt names
        /// </summary>
        /// <returns>List of prompt names</returns>
        public List<string> GetPromptNames()
        {
            if (_settings.TryGetString(PromptIndexKey, out string promptNames) && 
                !string.IsNullOrEmpty(promptNames))
            {
                // RemoveEmptyEntries drops empty segments, so "A||B" yields ["A", "B"]. A name
                // containing '|' would be split into two names that have no stored text.
                return promptNames.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
            return new List<string>();
        }

        /// <summary>
        /// Gets a specific prompt by name
        /// </summary>
        /// <param name="name">Name of the prompt</param>
        /// <returns>Prompt text or null if not found</returns>
        public string GetPrompt(string name)
        {
            // Unlike SavePrompt, a whitespace-only name is not rejected here; it simply builds a
            // key that was never written.
            if (string.IsNullOrEmpty(name))
                return null;

            string key = PromptPrefix + name;
            if (_settings.TryGetString(key, out string promptText))
            {
                return promptText;
            }
            return null;
        }

        /// <summary>
        /// Saves a prompt with the specified name
        /// </summary>
        /// <param name="name">Name of the prompt</param>
        /// <param name="promptText">Text of the prompt</param>
        public void SavePrompt(string name, string promptText)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Prompt name cannot be empty.", nameof(name));

            // Names are used as given, so "Draft" and "draft" are separate entries, and Contains
            // below compares case-sensitively.
            string key = PromptPrefix + name;
            // The text is written before the index, so overwriting an existing name updates its
            // text without touching the index.
            _settings.SetString(key, promptText ?? string.Empty);

            // Update prompt names index
            var names = GetPromptNames();
            if (!names.Contains(name))
            {
                names.Add(name);
                _settings.SetString(PromptIndexKey, string.Join("|", names));
            }
        }

        /// <summary>
        /// Deletes a prompt with the specified name
        /// </summary>
        /// <param name="name">Name of the prompt to delete</param>
        /// <returns>True if prompt was deleted, false otherwise</returns>
        public bool DeletePrompt(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            var names = GetPromptNames();
            // A name that is not in the index returns false and leaves any stored text under that
            // key in place.
            if (!names.Remove(name))
                return false;

            string key = PromptPrefix + name;
            // The text entry is removed before the index is rewritten; an empty list is saved as
            // an empty string, which GetPromptNames reads as no prompts.
            _settings.DeleteItem(key);

            _settings.SetString(PromptIndexKey, string.Join("|", names));
            return true;
        }
    }
}
