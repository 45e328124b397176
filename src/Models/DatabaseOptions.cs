/*
 * Settable connection string whose default points at a database on localhost port 5432.
 */
namespace FennoFen.Api.Models;

public sealed class DatabaseOptions
{
    public string ConnectionString { get; set; } =
        "Host=localhost;Port=5432;Database=fennofen;Username=fennofen_app;Password=<database-password>";
}
