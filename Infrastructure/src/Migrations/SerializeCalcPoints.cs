using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class SerializeCalcPoints : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-null with an empty array default, so grids that already exist get an empty blob
            // (kept by those without stored points) that the reader must accept as "no points".
            migrationBuilder.AddColumn<byte[]>(
                name: "CalcPoints",
                table: "CalcGrids",
                type: "BLOB",
                nullable: false,
                defaultValue: new byte[0]);

            // Each grid's stored points, in the order they were stored, go into the new column as
            // the packed point array: one field 1 per point, holding its location (the stored XYZ
            // blob, whose Z the point's XY skips) as field 1. Both lengths stay under 128, so each
            // is one byte. The stored values carry no scene, so they are not kept.
            migrationBuilder.Sql(
                @"UPDATE ""CalcGrids"" SET ""CalcPoints"" = CAST((
                    SELECT group_concat(X'0A' || char(length(""Location"") + 2) || X'0A' || char(length(""Location"")) || ""Location"", '' ORDER BY rowid)
                    FROM ""CalcPoints"" WHERE ""CalcGridId"" = ""CalcGrids"".""Id"") AS BLOB)
                WHERE ""Id"" IN (SELECT ""CalcGridId"" FROM ""CalcPoints"");");

            migrationBuilder.DropTable(
                name: "CalcPoints");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback drops the blob column and whatever points it held.
            migrationBuilder.DropColumn(
                name: "CalcPoints",
                table: "CalcGrids");

            // The table comes back empty, with no points rebuilt from the dropped blobs.
            migrationBuilder.CreateTable(
                name: "CalcPoints",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CalcGridId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Location = table.Column<byte[]>(type: "BLOB", nullable: false),
                    Value = table.Column<float>(type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CalcPoints", x => x.Id);
                    table.ForeignKey(
                        name: "FK_CalcPoints_CalcGrids_CalcGridId",
                        column: x => x.CalcGridId,
                        principalTable: "CalcGrids",
                        principalColumn: "Id");
                });

            migrationBuilder.CreateIndex(
                name: "IX_CalcPoints_CalcGridId",
                table: "CalcPoints",
                column: "CalcGridId");
        }
    }
}
