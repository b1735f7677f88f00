/*
 * Creates the initial schema: four tables, one per stored entity kind, each keyed by a Guid Id,
 * plus unique indexes that stop services and UID mappings from colliding. Column types are only
 * TEXT and INTEGER: Guids and strings are TEXT, while bools, ints and the Status enum are INTEGER.
 * No foreign keys link the tables, so Up and Down can create and drop them in any order.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace FentaTor.DicomAgent.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // There is no index besides the key, so nothing stops two rows for the same original
            // patient ID and rule value.
            migrationBuilder.CreateTable(
                name: "PatientIdMappings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OriginalPatientId = table.Column<string>(type: "TEXT", nullable: true),
                    GeneratePatientIdRuleValue = table.Column<string>(type: "TEXT", nullable: true),
                    AnonymizedPatientId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PatientIdMappings", x => x.Id);
                });

            // Same shape as PatientIdMappings, with the same lack of secondary indexes.
            migrationBuilder.CreateTable(
                name: "PatientNameMappings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OriginalPatientId = table.Column<string>(type: "TEXT", nullable: true),
                    GeneratePatientNameRuleValue = table.Column<string>(type: "TEXT", nullable: true),
                    AnonymizedPatientName = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PatientNameMappings", x => x.Id);
                });

            // String columns are nullable and value-type columns are not, following the entity's
            // property types. Status holds the enum's integer value, so renumbering the enum
            // changes the meaning of rows already stored.
            migrationBuilder.CreateTable(
                name: "ScpServices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    EnableTcpIp = table.Column<bool>(type: "INTEGER", nullable: false),
                    AeTitle = table.Column<string>(type: "TEXT", nullable: true),
                    Port = table.Column<int>(type: "INTEGER", nullable: false),
                    EnableFolderWatching = table.Column<bool>(type: "INTEGER", nullable: false),
                    WatchedFolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    BaseUrl = table.Column<string>(type: "TEXT", nullable: true),
                    ClientId = table.Column<string>(type: "TEXT", nullable: true),
                    ClientSecret = table.Column<string>(type: "TEXT", nullable: true),
                    EnableAnonymization = table.Column<bool>(type: "INTEGER", nullable: false),
                    AnonymizationConfigurationPath = table.Column<string>(type: "TEXT", nullable: true),
                    EnableCloudStorage = table.Column<bool>(type: "INTEGER", nullable: false),
                    WorkspaceId = table.Column<string>(type: "TEXT", nullable: true),
                    EnableLocalStorageOriginal = table.Column<bool>(type: "INTEGER", nullable: false),
                    LocalStoragePathOriginal = table.Column<string>(type: "TEXT", nullable: true),
                    EnableLocalStorageAnonymized = table.Column<bool>(type: "INTEGER", nullable: false),
                    LocalStoragePathAnonymized = table.Column<string>(type: "TEXT", nullable: true),
                    Status = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The Guid Id is the only key; the uniqueness rules on services sit in the
                    // indexes below.
                    table.PrimaryKey("PK_ScpServices", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "UidMappings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OriginalUid = table.Column<string>(type: "TEXT", nullable: true),
                    AnonymizedUid = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UidMappings", x => x.Id);
                });

            // Two services cannot share an AE title; an insert or update that would duplicate one
            // is rejected by the database.
            migrationBuilder.CreateIndex(
                name: "IX_ScpServices_AeTitle",
                table: "ScpServices",
                column: "AeTitle",
                unique: true);

            // Names must be unique too.
            migrationBuilder.CreateIndex(
                name: "IX_ScpServices_Name",
                table: "ScpServices",
                column: "Name",
                unique: true);

            // Ports are unique across all services, stopped ones included, so a port stays taken
            // until its service is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_ScpServices_Port",
                table: "ScpServices",
                column: "Port",
                unique: true);

            // Together with the next index this makes the mapping one-to-one: an original UID has
            // one replacement, and a replacement UID serves only one original.
            migrationBuilder.CreateIndex(
                name: "IX_UidMappings_AnonymizedUid",
                table: "UidMappings",
                column: "AnonymizedUid",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_UidMappings_OriginalUid",
                table: "UidMappings",
                column: "OriginalUid",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also drops its indexes, so Down needs no separate DropIndex calls.
            migrationBuilder.DropTable(
                name: "PatientIdMappings");

            migrationBuilder.DropTable(
                name: "PatientNameMappings");

            migrationBuilder.DropTable(
                name: "ScpServices");

            migrationBuilder.DropTable(
                name: "UidMappings");
        }
    }
}
