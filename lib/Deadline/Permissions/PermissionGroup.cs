namespace Deadline.Permissions
{
    /// <summary>
    /// A named group of users.
    /// </summary>
    public class PermissionGroup
    {
        public string Name { get; set; } = "";
        public string[] Users { get; set; } = new string[0];
    }
}
