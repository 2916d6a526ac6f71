using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Design;

namespace melriFen
{
	/// <summary>
	/// Gives a bool button row of the property grid a button. Pressing it sets the property to
	/// true, which the device's value-changed handler passes on as a changed bool button, so the
	/// view configures the device with it.
	/// </summary>
	public class BoolButtonEditor : UITypeEditor
	{
		private readonly talronorProperty m_oProperty;

		public BoolButtonEditor(talronorProperty oProperty)
		{
			m_oProperty = oProperty;
		}

		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.Modal;
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			m_oProperty.NativeValue = true;
			// The shown value stays as it is; the grid has nothing to set.
			return value;
		}
	}

	/// <summary>
	/// Gives a link row of the property grid a button that opens the link with the system's
	/// handler. The value is left as it is.
	/// </summary>
	public class LinkButtonEditor : UITypeEditor
	{
		private readonly talronorProperty m_oProperty;

		public LinkButtonEditor(talronorProperty oProperty)
		{
			m_oProperty = oProperty;
		}

		public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
		{
			return UITypeEditorEditStyle.Modal;
		}

		public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
		{
			Process.Start((string)m_oProperty.NativeValue);
			return value;
		}
	}
}
