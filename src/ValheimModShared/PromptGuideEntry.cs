namespace ValheimModShared
{
    /// <summary>One badge of a <see cref="PromptGuideBar"/>: the key to press and what it does.</summary>
    public readonly struct PromptGuideEntry
    {
        public PromptGuideEntry(string keyHint, string actionLabel)
        {
            KeyHint = keyHint;
            ActionLabel = actionLabel;
        }

        public string KeyHint { get; }
        public string ActionLabel { get; }
    }
}
