namespace BrameNex.Helper.Scan
{
    /// <summary>The kind of handler an action belongs to; the form's lookup maps each action name to it.</summary>
    public enum ActionType
    {
        Get,
        Insert,
        Update,
        Delete,
        Special
    }
}
