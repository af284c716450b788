/*
 * Holds the database credentials deserialized from the secret's JSON. RunMigrations builds its
 * connection string from Host, Dbname, Username, Password, Encrypt and TrustServerCertificate.
 */
namespace WsmUpdate
{
    public class ConnectionSettings
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Engine { get; set; }
        public string Host { get; set; }
        public string Port { get; set; }
        public string Dbname { get; set; }
        public bool Encrypt { get; set; }
        public bool TrustServerCertificate { get; set; }

    }
}
