/*
 * Holds EF Core's picture of the current ProjectDataContext model: four entities, CalcGrid,
 * Polyline3, Surface and Drawing, each mapped to one table with a Guid key. When a new migration
 * is added, EF Core compares the context's live model against this snapshot, emits operations for
 * the differences and then rewrites the snapshot. Its contents must match the target model of the
 * latest migration, here the one that drops Normal from CalcGrids. If the two drift apart, the
 * next migration would carry changes that are spurious or missing.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Infrastructure.Persistance;

namespace Infrastructure.Migrations
{
    [DbContext(typeof(ProjectDataContext))]
    partial class ProjectDataContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Editing this by hand changes what the next migration assumes the database already looks
        /// like.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "8.0.6");

            // CalcGrid has no Normal property here; adding one back to the entity would make the
            // next migration create the column again.
            modelBuilder.Entity("DomainData.DrawingEntity.CalcGrid", b =>
                {
                    // With ValueGeneratedOnAdd, EF Core assigns a fresh Guid when an entity is
                    // added with an empty Id, and the key is stored as TEXT.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Basepoint")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<byte[]>("CalcPoints")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<int>("Color")
                        .HasColumnType("INTEGER");

                    b.Property<double>("ColumnSpacing")
                        .HasColumnType("REAL");

                    // No foreign key or navigation is configured for DrawingId, so EF Core applies
                    // no cascade delete from Drawings to these rows.
                    b.Property<Guid>("DrawingId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Label")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Orientation")
                        .IsRequired()
                        .HasColumnType("BLOB");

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

                    b.ToTable("CalcGrids");
                });

            modelBuilder.Entity("DomainData.DrawingEntity.Polyline3", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // A bool maps to an INTEGER column that holds 0 or 1.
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

                    // Enum is typed int, so its column stores a plain number, and any meaning
                    // given to that number must stay stable for rows already saved.
                    b.Property<int>("Enum")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Int")
                        .HasColumnType("INTEGER");

                    // A string marked IsRequired becomes a NOT NULL TEXT column, which rejects
                    // null but accepts an empty string.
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

                    b.ToTable("Lines");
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

                    // Surface still has a required Normal BLOB in Polygons; only CalcGrids lost
                    // its Normal column.
                    b.Property<byte[]>("Normal")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<int>("Tag")
                        .HasColumnType("INTEGER");

                    b.Property<byte[]>("Vertices")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.HasKey("Id");

                    b.ToTable("Polygons");
                });

            // Drawings holds only Id and Name, and the other three tables refer to it through
            // DrawingId without a link in this model.
            modelBuilder.Entity("DomainData.Entity.Drawing", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Drawings");
                });
#pragma warning restore 612, 618
        }
    }
}
