namespace Dalvidex.Editing;

/// <summary>The kinds of element the editor's insert menu and toolbox create through <see cref="ElementFactory.Create"/>.</summary>
public enum InsertElementKind
{
    StaticImage,
    GlassOverlay,
    TextLabel,
    Lamp,
    Button,
    ReelWindow,
    VfdDisplay,
    LedDisplay,
    CreditReadout,
    BankReadout,
    PayoutChute,
    WinPlan,
    VideoDisplay,
    Background,
}
