namespace FFVI_Explore
{
	using System.Windows;
	using System.Windows.Controls;

	public partial class App : Application {

	}

}
