/*
 * Chooses the none, single or multi device template for a selection by resource lookup from the
 * container. An item that isn't a device sequence counts as none, and a container that isn't a
 * FrameworkElement yields null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DataTemplate = System.Windows.DataTemplate;

namespace briveRio.UserControls
{
	public class DeviceTemplateSelector : DataTemplateSelector
	{
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			var element = container as FrameworkElement;

			if (element != null)
			{
				var devices = item as IEnumerable<Device>;
				if (devices == null || !devices.Any())
				{
					return element.TryFindResource("noneDeviceSelectedDataTemplate") as DataTemplate;
				}

				// Take(2) avoids enumerating the whole selection.
				if (devices.Take(2).Count() == 1)
				{
					return element.TryFindResource("singleDeviceSelectedDataTemplate") as DataTemplate;
				}

				return element.TryFindResource("multiDevicesSelectedDataTemplate") as DataTemplate;
			}

			return null;
		}
	}
}
