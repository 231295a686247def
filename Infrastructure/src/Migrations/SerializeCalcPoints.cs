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
            // Dropping the table deletes every stored point. Nothing copies them into the new
            // column, so existing grids lose their points.
            migrationBuilder.DropTable(
                name: "CalcPoints");

            // Non-null with an empty array default, so grids that already exist get an empty blob
            // that the reader must accept as "no points".
            migrationBuilder.AddColumn<byte[]>(
                name: "CalcPoints",
                table: "CalcGrids",
                type: "BLOB",
                nullable: false,
                defaultValue: new byte[0]);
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
