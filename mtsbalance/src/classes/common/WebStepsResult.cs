namespace braravex.w7p.mtsbalance.classes.common
{
    /// <summary>
    /// Gets the one result of a WebSteps run (or of each number of a UniversalUpdater run).
    /// </summary>
    public delegate void WebStepsResult(WebStepsResultArgs result);
}
