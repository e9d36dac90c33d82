/*
 * Code-behind for a page that only loads its XAML and has no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brivonix.Install
{
	public partial class Success : Page
	{
		public Success()
		{
			InitializeComponent();
		}
	}
}
