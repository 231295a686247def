/*
 * Maps the drawing, calculation-grid, luminaire and product types onto a SQLite file that sits
 * next to the application binaries. OnConfiguring chooses the file. OnModelCreating builds one
 * protobuf-net type model through DefineMetaInfo and wraps it in value converters, so geometry
 * values such as XYZ, XY, OrientationMatrix and Point arrays each land in a single byte-array
 * column, and colours become ARGB integers. It then drops members that get no column, names
 * tables, wires foreign keys and gives key-less types a shadow key. Every converter lambda
 * captures the same protobuf model, so writes and reads use identical field numbering.
 */
using DomainData;
using DomainData.Calc;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Entity.Products.Luminaire;
using DomainData.Entity.Products.PhotometricData;
using DomainData.Entity.RevitProperties;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using ProtoBuf.Meta;
using System.IO;
using Infrastructure.Persistance.Serialization;
using System.Linq.Expressions;
using Color = System.Drawing.Color;
using Point = DomainData.Calc.Point;

namespace Infrastructure.Persistance
{
    /// <summary>
    /// The context takes no injected options, so every instance gets its provider and database file
    /// from OnConfiguring alone.
    /// </summary>
    public class ProjectDataContext : DbContext
    {
      
        public ProjectDataContext() : base()
        {
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // The path is built from the AppDomain base directory rather than the working
            // directory, so every context in the process opens the same file whatever the current
            // directory is.
            var dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WarpFile.db");
            optionsBuilder.UseSqlite($"Data Source=" + dbPath);

            base.OnConfiguring(optionsBuilder);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The model is created fresh here rather than taken from the protobuf default model.
            // EF Core normally builds and caches its model once per context type, so this runs
            // once per process.
            var protoModel = DefineMetaInfo(RuntimeTypeModel.Create("OnModelCreating"));

            // The serialized bytes follow the field numbers from DefineMetaInfo. Changing those
            // numbers makes rows already in the file decode wrongly.
            var converterXYZ = new ValueConverter<XYZ, byte[]>
             (
                 v => ProtobufHelper<XYZ>.ToByteArray(v, protoModel),
                 v => ProtobufHelper<XYZ>.ByteToObject(v, protoModel)
             );

            // Array converters need no registration of their own. Each element is written with the
            // contract of its registered element type.
            var converterXYZArray = new ValueConverter<XYZ[], byte[]>
            (
                v => ProtobufHelper<XYZ[]>.ToByteArray(v, protoModel),
                v => ProtobufHelper<XYZ[]>.ByteToObject(v, protoModel)
            );

            var converterXYArray = new ValueConverter<XY[], byte[]>
            (
                v => ProtobufHelper<XY[]>.ToByteArray(v, protoModel),
                v => ProtobufHelper<XY[]>.ByteToObject(v, protoModel)
            );


            var converterMatrixXYZ = new ValueConverter<OrientationMatrix, byte[]>
            (
                v => ProtobufHelper<OrientationMatrix>.ToByteArray(v, protoModel),
                v => ProtobufHelper<OrientationMatrix>.ByteToObject(v, protoModel)
            );

            var converterPointArray = new ValueConverter<Point[], byte[]>
             (
                 v => ProtobufHelper<Point[]>.ToByteArray(v, protoModel),                
                 v => ProtobufHelper<Point[]>.ByteToObject(v, protoModel)
            );


            // The colour is stored as an ARGB int. A named colour such as Color.Red comes back
            // with the same ARGB (-65536) but is no longer a named colour, so Color equality
            // against Color.Red is false after a reload.
            modelBuilder.Entity<Polyline3>().Property(e => e.Color).HasConversion( v => v.ToArgb(), v => Color.FromArgb(v));
            modelBuilder.Entity<Surface>().Property(e => e.Color).HasConversion( v => v.ToArgb(), v => Color.FromArgb(v));
            modelBuilder.Entity<Mesh>().Property(e => e.Color).HasConversion( v => v.ToArgb(), v => Color.FromArgb(v));
            modelBuilder.Entity<Material>().Property(e => e.Color).HasConversion( v => v.ToArgb(), v => Color.FromArgb(v));

            modelBuilder.Entity<Polyline3>().Property(e => e.Vertices).HasConversion(converterXYZArray);
            // Style gets no column, so a loaded polyline has whatever Style its constructor
            // leaves.
            modelBuilder.Entity<Polyline3>().Ignore(e => e.Style);


            modelBuilder.Entity<Surface>().Property(e => e.Vertices).HasConversion(converterXYZArray);
            modelBuilder.Entity<Surface>().Property(e => e.Normal).HasConversion(converterXYZ);
            modelBuilder.Entity<Surface>().Property(e => e.Center).HasConversion(converterXYZ);


            modelBuilder.Entity<Mesh>().Property(e => e.Vertices).HasConversion(converterXYZArray);
            modelBuilder.Entity<Mesh>().Property(e => e.Normals).HasConversion(converterXYZArray);

            modelBuilder.Entity<Edge>().Property(e => e.Vertices).HasConversion(converterXYZArray);


            // Grid vertices are stored as 2D XY values, while the base point keeps a full XYZ.
            modelBuilder.Entity<CalcGrid>().Property(e => e.Vertices).HasConversion(converterXYArray);
            modelBuilder.Entity<CalcGrid>().Property(e => e.Basepoint).HasConversion(converterXYZ);
            // None of the ignored CalcGrid members below survive a save and reload. Results,
            // criteria, host and level links must be supplied again after loading.
            modelBuilder.Entity<CalcGrid>().Ignore(e => e.Tilt);
            modelBuilder.Entity<CalcGrid>().Ignore(e => e.Transform);
            modelBuilder.Entity<CalcGrid>().Property(e => e.CalcPoints).HasConversion(converterPointArray);
            modelBuilder.Entity<CalcGrid>().Property(e => e.Color).HasConversion( v => v.ToArgb(), v => Color.FromArgb(v));
            // Orientation reads and writes Transform's rotation even though Transform itself is
            // ignored above; it is stored packed as a matrix column on the CalcGrid row.
            modelBuilder.Entity<CalcGrid>().Property(e => e.Orientation).HasConversion(converterMatrixXYZ);
            modelBuilder.Entity<CalcGrid>().Ignore(e => e.Results);
            modelBuilder.Entity<CalcGrid>().Ignore(e => e.Criteria);
            modelBuilder.Entity<CalcGrid>().Ignore(e => e.GridCenter);
            modelBuilder.Entity<CalcGrid>().Ignore(e => e.SummaryOffset);
            modelBuilder.Entity<CalcGrid>().Ignore(e => e.HostGuid);
            modelBuilder.Entity<CalcGrid>().Ignore(e => e.LevelGuid);

            // Transform is excluded on the base luminaire type and on each concrete type.
            modelBuilder.Entity<BaseLuminaire>().Ignore(e => e.Transform);
            modelBuilder.Entity<PlaceholderLuminaire>().Ignore(e => e.Transform);
            modelBuilder.Entity<VisualLuminaire>().Ignore(e => e.Transform);
            modelBuilder.Entity<RevitLuminaire>().Ignore(e => e.Transform);
            modelBuilder.Entity<IesPhotometricData>().Ignore(e => e.Transform);
            // Candela values and, further down, header data are not stored with IES photometric
            // rows.
            modelBuilder.Entity<IesPhotometricData>().Ignore(e => e.CandelaData);
            modelBuilder.Entity<RevitPhotometricData>().Ignore(e => e.Transform);

            // These calls fix the SQL table names. Renaming one points the model at a table the
            // existing database file does not contain.
            modelBuilder.Entity<BlockDefinition>().ToTable("BlockDefinitions");
            modelBuilder.Entity<DomainData.Entity.Drawing>().ToTable("Drawings");
            modelBuilder.Entity<PlaceholderLuminaire>().ToTable("PlaceholderLuminaireProperty");
            modelBuilder.Entity<VisualLuminaire>().ToTable("VisualLuminaireProperty");
            modelBuilder.Entity<RevitLuminaire>().ToTable("RevitLuminaireProperty");
            modelBuilder.Entity<LuminaireInstance>().ToTable("LuminaireInstanceInfo");
            modelBuilder.Entity<BaseProductDefinition>().ToTable("Products");
            modelBuilder.Entity<Region>().ToTable("Regions");
            modelBuilder.Entity<Category>().ToTable("Categories");
            modelBuilder.Entity<Material>().ToTable("Materials");


            // The foreign key is optional, so symbol rows may have a null ParentBlockDefId. With
            // EF Core's default behaviour for optional relationships, deleting a tracked
            // definition nulls the key on its loaded symbols instead of deleting them.
            modelBuilder.Entity<BlockDefinition>()
                        .HasMany(e => e.Symbol)
                        .WithOne()
                        .HasForeignKey(x => x.ParentBlockDefId)
                        .HasPrincipalKey(x => x.Id)
                        .IsRequired(false);

            // Inserts reference their definition by id only, with no navigation on either side.
            // BlockDefinition is ignored below, so code that loads an insert must resolve the
            // definition from BlockDefinitionId itself.
            modelBuilder.Entity<BlockInsert>()
                        .HasOne<BlockDefinition>()
                        .WithMany()
                        .HasForeignKey(x => x.BlockDefinitionId)
                        .HasPrincipalKey(x => x.Id)
                        .IsRequired(false);

            // Instance property rows hang off their insert through ParentInsertId.
            modelBuilder.Entity<ProductInsert>()
                        .HasMany(x => x.Properties)
                        .WithOne()
                        .HasForeignKey(x => x.ParentInsertId);

            // Product definition properties link through ParentProductId.
            modelBuilder.Entity<BaseProductDefinition>()
                        .HasMany(x => x.Properties)
                        .WithOne()
                        .HasForeignKey(x => x.ParentProductId);

            // Only the base point and the orientation matrix are persisted for inserts.
            // Orientation and Tilt get no columns.
            modelBuilder.Entity<BlockInsert>().Property(e => e.Basepoint).HasConversion(converterXYZ);
            modelBuilder.Entity<BlockInsert>().Property(e => e.OrientationMatrix).HasConversion(converterMatrixXYZ);
            modelBuilder.Entity<BlockInsert>().Ignore(e => e.BlockDefinition);
            modelBuilder.Entity<BlockInsert>().Ignore(e => e.Orientation);
            modelBuilder.Entity<BlockInsert>().Ignore(e => e.Tilt);

            // No foreign key is named here, so EF adds a shadow key column on Edge that points
            // back to the owning mesh.
            modelBuilder.Entity<Mesh>().HasMany(e => e.EdgeSegments).WithOne();

            modelBuilder.Entity<IesPhotometricData>().Ignore(e => e.HeaderData);
            // The definition's colour is read from and written to its luminaire bodies.
            modelBuilder.Entity<BaseProductDefinition>().Ignore(e => e.LuminaireColor);
            // A null colour stays null in a nullable int column, and any other value goes through
            // ToArgb.
            modelBuilder.Entity<BaseLuminaire>().Property(e => e.LuminaireColor).HasConversion(v => v.HasValue ? v.Value.ToArgb() : (int?)null, v => v.HasValue ? Color.FromArgb(v.Value) : (Color?)null);
            modelBuilder.Entity<ProductInsert>().Property(e => e.TagOffset).HasConversion(converterXYZ);
            modelBuilder.Entity<ProductInsert>().Property(e => e.RevitLocationPoint).HasConversion(converterXYZ);

            // Value types reached through members of the mapped entities; they have no table of
            // their own.
            modelBuilder.Ignore<Transform>();
            // These types get no table, and any member of theirs on a mapped entity gets no
            // column.
            modelBuilder.Ignore<CalcLimit>();
            modelBuilder.Ignore<Mask>();
            modelBuilder.Ignore<VisualReflectance>();

            // Edges and instance properties carry no id of their own, so their rows get a shadow
            // key.
            modelBuilder.Entity<Edge>().Property<int>("RowId");
            // The shadow int key is generated by the database on insert. Code can read it only
            // through the change tracker, for example Entry(edge).Property("RowId").
            modelBuilder.Entity<Edge>().HasKey("RowId");
            modelBuilder.Entity<BaseInstanceProperties>().Property<int>("RowId");
            modelBuilder.Entity<BaseInstanceProperties>().HasKey("RowId");
        }

        /// <summary>
        /// Each type is added with default behaviour turned off, so protobuf writes only the
        /// members listed here, under the given numbers. For example, a Point becomes field 1
        /// Location, field 2 Value and field 3 Included, and any other Point member is lost on
        /// save.
        /// </summary>
        public static RuntimeTypeModel DefineMetaInfo(RuntimeTypeModel model)
        {
            var xyzType = model.Add(typeof(XYZ), false);
            xyzType.Add(1, nameof(XYZ.X));
            xyzType.Add(2, nameof(XYZ.Y));
            xyzType.Add(3, nameof(XYZ.Z));
          
            var xyType = model.Add(typeof(XY), false);
            xyType.Add(1, nameof(XY.X));
            xyType.Add(2, nameof(XY.Y));

            var OM = model.Add(typeof(OrientationMatrix), false);
            OM.Add(1, nameof(OrientationMatrix.I));
            OM.Add(2, nameof(OrientationMatrix.J));
            OM.Add(3, nameof(OrientationMatrix.K));

            var pointType = model.Add(typeof(Point), false);
            pointType.Add(1, nameof(Point.Location));
            pointType.Add(2, nameof(Point.Value));
            pointType.Add(3, nameof(Point.Included));

            // The method returns the same instance it was given, with the four contracts now
            // added.
            return model;
        }
    }
}
