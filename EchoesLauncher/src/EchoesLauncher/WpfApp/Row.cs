namespace EchoesLauncher.WpfApp
{
    /// <summary>
    /// One row of the settings window's saved logins list.
    /// </summary>
    public class Row<T>
    {
        public T User { get; }

        public Row(T user)
        {
            User = user;
        }
    }
}
