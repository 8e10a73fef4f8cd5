namespace Shell
{
    public interface ap
    {
    }
}
