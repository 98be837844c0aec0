// One tab of the launcher.
internal class Page
{
    public string Name;
    public string Info;
    public Row[] Rows;
}
