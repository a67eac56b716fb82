/*
 * Shared static settings: database connection string and application base URL, as public fields
 * any code can reassign.
 */
namespace slideshow.dto
{
    public static class Constants
    {
        public static string ConnectionString = @"Server=tcp:slides-db.example,1433;Initial Catalog=slidesdb;Persist Security Info=False;User ID=<db-user>;Password=<db-password>;MultipleActiveResultSets=False;Encrypt=True;TrustServerCertificate=False;Connection Timeout=30;";
        public static string BaseUrl = "https://slides-app.example";
    }
}
