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
    [Migration("20240716153614_SerializeCalcPoints")]
    partial class SerializeCalcPoints
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "8.0.6");

            modelBuilder.Entity("DomainData.DrawingEntity.CalcGrid", b =>
                {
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

                    b.ToTable("CalcGrids", (string)null);
                });

            modelBuilder.Entity("DomainData.DrawingEntity.Polyline3", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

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

                    b.Property<int>("Enum")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Int")
                        .HasColumnType("INTEGER");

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
