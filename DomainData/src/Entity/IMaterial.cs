/*
 * An entity with a name, a colour, a visual colour and a visual reflectance.
 */
namespace DomainData.Entity
{
	public interface IMaterial : IEntity
	{
		public string Name { get; }
		public System.Drawing.Color Color { get; }
		public System.Drawing.Color VisualColor { get; }
		public VisualReflectance VisualReflectance { get; }
	}
}
