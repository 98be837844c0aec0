// One line of a launcher page: a setting with its choices (Names), or an action.
internal class Row
{
    public string Label;
    public string Info;
    public string[] Names;
    public int Index;
    public int Default;
    public string Action;
}
