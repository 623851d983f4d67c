namespace DSPTaskMaster;

/// <summary>The Track popup: tabs that add tracked tasks.</summary>
internal class TrackPopup
{
    public bool IsOpen => false;

    public void Toggle()
    {
    }

    public void Close()
    {
    }
}
