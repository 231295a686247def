/*
 * Holds the full model that EF Core compares with the context's current model when it generates a
 * new migration, so it must match the target model of SerializeCalcPoints. Four tables are mapped:
 * CalcGrids, Lines, Polygons and Drawings. Each is keyed by a Guid stored as TEXT. No
 * relationships are declared, and CalcGrid keeps its points in one blob column rather than in a
 * child table.
 */
using System;
using Infrastructure.Persistance;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Infrastructure.Migrations
{
    [DbContext(typeof(ProjectDataContext))]
    partial class ProjectDataContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// If this snapshot drifts from the real schema, the next generated migration will add or
        /// drop things that the database already has or lacks.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
{
#pragma warning disable 612, 618
    modelBuilder.HasAnnotation("ProductVersion", "8.0.6");

    modelBuilder.Entity("DomainData.DrawingEntity.CalcGrid", b =>
        {
            // ValueGeneratedOnAdd makes EF Core create the Guid when the entity is added, before
            // the insert, rather than the database creating it.
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT");

            // Required byte[] columns become NOT NULL. The model records only the stored type, not
            // the byte layout of these geometry blobs.
            b.Property<byte[]>("Basepoint")
                .IsRequired()
                .HasColumnType("BLOB");

            // Required blob that replaced the CalcPoints table. Grids migrated from before that
            // step without stored points hold an empty array here.
            b.Property<byte[]>("CalcPoints")
                .IsRequired()
                .HasColumnType("BLOB");

            b.Property<int>("Color")
                .HasColumnType("INTEGER");

            b.Property<double>("ColumnSpacing")
                .HasColumnType("REAL");

            // DrawingId has no foreign key or index, so the database does not tie a grid to a
            // Drawings row. Lines and Polygons treat their DrawingId the same way.
            b.Property<Guid>("DrawingId")
                .HasColumnType("TEXT");

            b.Property<string>("Label")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<byte[]>("Normal")
                .IsRequired()
                .HasColumnType("BLOB");

            b.Property<byte[]>("Orientation")
                .IsRequired()
                .HasColumnType("BLOB");

            // Doubles map to REAL, SQLite's 8-byte floating point, so stored values round-trip
            // exactly.
            b.Property<double>("Rotation")
                .HasColumnType("REAL");

            b.Property<double>("RowSpacing")
                .HasColumnType("REAL");

            b.Property<double>("Tilt")
                .HasColumnType("REAL");

            b.Property<byte[]>("Vertices")
                .IsRequired()
                .HasColumnType("BLOB");

            b.HasKey("Id");

            // No relationship is configured, so a grid's points exist only inside its CalcPoints
            // blob and cannot be queried as rows.
            b.ToTable("CalcGrids", (string)null);
        });

    // Entity and table names differ: Polyline3 rows live in Lines and Surface rows live in
    // Polygons, and raw SQL must use the table names.
    modelBuilder.Entity("DomainData.DrawingEntity.Polyline3", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT");

            // Booleans are stored as INTEGER 0 or 1.
            b.Property<bool>("Bool")
                .HasColumnType("INTEGER");

            b.Property<int>("Color")
                .HasColumnType("INTEGER");

            b.Property<byte[]>("Coord")
                .IsRequired()
                .HasColumnType("BLOB");

            b.Property<double>("Double")
                .HasColumnType("REAL");

            b.Property<Guid>("DrawingId")
                .HasColumnType("TEXT");

            // Enums are stored as their integer value, so renumbering enum members changes what
            // existing rows mean.
            b.Property<int>("Enum")
                .HasColumnType("INTEGER");

            b.Property<int>("Int")
                .HasColumnType("INTEGER");

            // Required strings are NOT NULL, so the database rejects a null String or TestString
            // on save.
            b.Property<string>("String")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<bool>("TestBool")
                .HasColumnType("INTEGER");

            b.Property<byte[]>("TestCoord")
                .IsRequired()
                .HasColumnType("BLOB");

            b.Property<double>("TestDouble")
                .HasColumnType("REAL");

            b.Property<int>("TestEnum")
                .HasColumnType("INTEGER");

            b.Property<int>("TestInt")
                .HasColumnType("INTEGER");

            b.Property<string>("TestString")
                .IsRequired()
                .HasColumnType("TEXT");

            b.Property<byte[]>("Vertices")
                .IsRequired()
                .HasColumnType("BLOB");

            b.HasKey("Id");

            b.ToTable("Lines", (string)null);
        });

    modelBuilder.Entity("DomainData.DrawingEntity.Surface", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT");

            b.Property<double>("Area")
                .HasColumnType("REAL");

            b.Property<byte[]>("Center")
                .IsRequired()
                .HasColumnType("BLOB");

            b.Property<Guid>("DrawingId")
                .HasColumnType("TEXT");

            b.Property<byte[]>("Normal")
                .IsRequired()
                .HasColumnType("BLOB");

            b.Property<int>("Tag")
                .HasColumnType("INTEGER");

            b.Property<byte[]>("Vertices")
                .IsRequired()
                .HasColumnType("BLOB");

            b.HasKey("Id");

            b.ToTable("Polygons", (string)null);
        });

    modelBuilder.Entity("DomainData.Entity.Drawing", b =>
        {
            b.Property<Guid>("Id")
                .ValueGeneratedOnAdd()
                .HasColumnType("TEXT");

            b.Property<string>("Name")
                .IsRequired()
                .HasColumnType("TEXT");

            b.HasKey("Id");

            b.ToTable("Drawings", (string)null);
        });
#pragma warning restore 612, 618
}

    }
}
