using System.ComponentModel;

namespace Brivonix.Install
{
	/// <summary>
	/// Base of the view models: raises PropertyChanged for the bindings.
	/// </summary>
	public abstract class PropertyNotifyBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler handler = PropertyChanged;
			if (handler != null)
			{
				handler(this, new PropertyChangedEventArgs(propertyName));
			}
		}
	}
}
