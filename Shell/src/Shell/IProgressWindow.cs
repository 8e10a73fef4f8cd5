namespace Shell
{
    public interface IProgressWindow
    {
    }
}
