/*
 * Removes the Normal column from the CalcGrids table and records the whole model as it stands
 * after that removal. Up drops the column. Down adds it back as a required BLOB, but every
 * existing row gets an empty byte array, so rolling back restores the column's shape and not the
 * bytes it held. BuildTargetModel describes the four entities after the change and is this
 * migration's target model for EF Core. It has to match the context snapshot while this is the
 * latest migration.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Infrastructure.Persistance.ProjectDataContext))]
    [Migration("20240717164524_GridNormal")]
    public class GridNormal : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored Normal value in CalcGrids, and Down has no
            // way to bring those values back.
            migrationBuilder.DropColumn(
                name: "Normal",
                table: "CalcGrids");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // A non-nullable column added to a table that may already hold rows needs a default to
            // fill them, and new byte[0] gives each row an empty array.
            migrationBuilder.AddColumn<byte[]>(
                name: "Normal",
                table: "CalcGrids",
                type: "BLOB",
                nullable: false,
                defaultValue: new byte[0]);
        }

        /// <summary>
        /// CalcGrid here lists no Normal property, which matches what Up removes, while Surface
        /// keeps its own Normal column in Polygons.
        /// </summary>
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // ProductVersion is metadata on the model and creates no schema objects.
            modelBuilder
                .HasAnnotation("ProductVersion", "8.0.6");

            // Each entity is named by its full type name as a string, so this description does not
            // depend on how the domain classes look now.
            modelBuilder.Entity("DomainData.DrawingEntity.CalcGrid", b =>
                {
                    // The Guid key is stored as TEXT, and ValueGeneratedOnAdd lets EF Core assign
                    // a new Guid when an entity is added with an empty Id.
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // A byte[] property marked IsRequired becomes a NOT NULL BLOB column, and this
                    // model says nothing about how those bytes are laid out.
                    b.Property<byte[]>("Basepoint")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<byte[]>("CalcPoints")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    // Value-type properties such as int and double need no IsRequired, because
                    // they cannot hold null and so their columns are non-nullable already.
                    b.Property<int>("Color")
                        .HasColumnType("INTEGER");

                    b.Property<double>("ColumnSpacing")
                        .HasColumnType("REAL");

                    // DrawingId is a plain Guid column, and no relationship or index is configured
                    // for it in this model.
                    b.Property<System.Guid>("DrawingId")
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

            // Polyline3 maps to a table named Lines, so raw SQL must use that name rather than the
            // type name.
            modelBuilder.Entity("DomainData.DrawingEntity.Polyline3", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    b.Property<System.Guid>("DrawingId")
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

                    b.ToTable("Lines");
                });

            // Surface maps to the Polygons table, and this migration leaves its Normal column
            // untouched.
            modelBuilder.Entity("DomainData.DrawingEntity.Surface", b =>
               {
                   b.Property<System.Guid>("Id")
                       .ValueGeneratedOnAdd()
                       .HasColumnType("TEXT");

                   b.Property<double>("Area")
                       .HasColumnType("REAL");

                   b.Property<byte[]>("Center")
                       .IsRequired()
                       .HasColumnType("BLOB");

                   b.Property<System.Guid>("DrawingId")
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

                   b.ToTable("Polygons");
               });

            // Drawing is the only entity in the DomainData.Entity namespace and has just a key and
            // a required name.
            modelBuilder.Entity("DomainData.Entity.Drawing", b =>
                {
                    b.Property<System.Guid>("Id")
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
