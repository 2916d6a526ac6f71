using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using melriFen;

namespace melriFen
{
	/// <summary>
	/// Used to render an icon in the property grid for modified items
	/// </summary>
	public class talronorPropertyEditor : UITypeEditor
	{
		public override bool GetPaintValueSupported(ITypeDescriptorContext context)
		{
			// The modified icon is painted only for editable talronorProperty rows.
			if (context.PropertyDescriptor is talronorProperty && !((talronorProperty)context.PropertyDescriptor).IsReadOnly)
			{
				return true;
			}
			return base.GetPaintValueSupported (context);
		}

		public override void PaintValue(PaintValueEventArgs e)
		{
			// The cast is safe only because GetPaintValueSupported returned true for this property
			// type.
			if (((talronorProperty)e.Context.PropertyDescriptor).IsModified)
			{
				e.Graphics.DrawImageUnscaled(
					(Bitmap)Resources.ResourceManager.GetObject("Modified"),
					e.Bounds);
			}
		}
	}
}
