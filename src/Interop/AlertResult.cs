namespace WelnoZa.UI.Interop;

/// <summary>Scelta dell'utente in un avviso di conferma: Danger è l'azione distruttiva.</summary>
public enum AlertResult
{
    Cancel,
    Danger,
}
