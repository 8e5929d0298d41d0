/// <summary>
/// Product name and folder name, plus the version text used in release names.
/// </summary>
static class Product
{
    public const string Name = "Sub to API Connect";
    public const string Folder = "SubToAPIConnect";
}

static class Version
{
    public const string Text = "1.0.0";
}
