// Stand-in for the Risk of Options plug-in: it keeps what a mod registers, for the host to list.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    public static class ModSettingsManager
    {
        public static string Description { get; set; }
        public static List<CheckBoxOption> Options { get; } = new List<CheckBoxOption>();

        public static void SetModDescription(string description) => Description = description;

        public static void AddOption(CheckBoxOption option) => Options.Add(option);
    }
}

namespace RiskOfOptions.Options
{
    public class CheckBoxOption
    {
        public CheckBoxOption(ConfigEntry<bool> entry, bool restartRequired = false) => (Entry, RestartRequired) = (entry, restartRequired);

        public ConfigEntry<bool> Entry { get; }
        public bool RestartRequired { get; }
    }
}
