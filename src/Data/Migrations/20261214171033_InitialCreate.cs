/*
 * Creates and removes the SQLite table for call history, with one column per stored CallRecord
 * property; Down undoes Up by dropping it.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Garbenia.Data.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column is NOT NULL, and DateTime goes into TEXT because SQLite has no date
            // type.
            migrationBuilder.CreateTable(
                name: "CallRecords",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CallId = table.Column<string>(type: "TEXT", nullable: false),
                    Direction = table.Column<string>(type: "TEXT", nullable: false),
                    RemoteNumber = table.Column<string>(type: "TEXT", nullable: false),
                    RemoteName = table.Column<string>(type: "TEXT", nullable: false),
                    StartTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DurationSeconds = table.Column<int>(type: "INTEGER", nullable: false),
                    Disposition = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Only Id is keyed; CallId has no unique index, so two rows may share one
                    // CallId.
                    table.PrimaryKey("PK_CallRecords", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also deletes all its rows.
            migrationBuilder.DropTable(
                name: "CallRecords");
        }
    }
}
