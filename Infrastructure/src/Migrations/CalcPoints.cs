/*
 * Links each CalcPoints row to a CalcGrids row. Up adds a nullable CalcGridId column to
 * CalcPoints, indexes it and makes it a foreign key to CalcGrids.Id. Down removes the three steps
 * in reverse order.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class CalcPoints : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so rows already in CalcPoints get null and belong to no
            // grid.
            migrationBuilder.AddColumn<Guid>(
                name: "CalcGridId",
                table: "CalcPoints",
                type: "TEXT",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_CalcPoints_CalcGridId",
                table: "CalcPoints",
                column: "CalcGridId");

            migrationBuilder.AddForeignKey(
                name: "FK_CalcPoints_CalcGrids_CalcGridId",
                table: "CalcPoints",
                column: "CalcGridId",
                principalTable: "CalcGrids",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint and the index both refer to CalcGridId, so they are removed before
            // DropColumn.
            migrationBuilder.DropForeignKey(
                name: "FK_CalcPoints_CalcGrids_CalcGridId",
                table: "CalcPoints");

            migrationBuilder.DropIndex(
                name: "IX_CalcPoints_CalcGridId",
                table: "CalcPoints");

            migrationBuilder.DropColumn(
                name: "CalcGridId",
                table: "CalcPoints");
        }
    }
}
