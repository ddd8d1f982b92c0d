namespace SuiteSetup.App.ViewModels
{
    /// <summary>Le pagine del wizard, da 0 a 3 nell'ordine in cui si percorrono (StepText ne dipende).</summary>
    public enum WizardPage
    {
        Components,
        Options,
        Progress,
        Finish
    }
}
