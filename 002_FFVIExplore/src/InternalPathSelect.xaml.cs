/*
 * Shows a dialog listing the path strings from FilenameList.ReadFilenamesList so one can be
 * picked. On load, every path is appended to PathList. Double-clicking the list or pressing OK
 * closes it with DialogResult true, and Cancel closes it with false.
 */
namespace FFVI_Explore {

	using FFVI;
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Windows;
	using System.Windows.Input;

	public partial class InternalPathSelect : Window {

		public static readonly DependencyProperty PathListProperty = DependencyProperty.Register("PathList",
																								 typeof(ObservableCollection<string>),
																								 typeof(MainWindow),
																								 new UIPropertyMetadata(new ObservableCollection<string>()));

		public static readonly DependencyProperty SelectedNameProperty = DependencyProperty.Register("SelectedName",
																									 typeof(string),
																									 typeof(MainWindow),
																									 new UIPropertyMetadata(String.Empty));

		public ObservableCollection<string> PathList {
			get {
				return (ObservableCollection<string>)GetValue(PathListProperty);
			}
			set {
				SetValue(PathListProperty, value);
			}
		}
		public string SelectedName {
			get {
				return (string)GetValue(SelectedNameProperty);
			}
			set {
				SetValue(SelectedNameProperty, value);
			}
		}

		public InternalPathSelect() {
			// The registered default is a single collection shared by all instances, so each
			// window gets its own before the XAML loads.
			this.PathList = new ObservableCollection<string>();
			this.InitializeComponent();
		}

		private void InternalPathSelect_OnLoaded(object sender, RoutedEventArgs e) {
			this.PopulateList();
		}

		private void PopulateList() {
			// Only the dictionary's values are listed, and its uint keys are dropped.
			Dictionary<uint, string> filenames = FilenameList.ReadFilenamesList();
			this.Listbox.BeginInit();
			foreach (string path in filenames.Values)
				this.PathList.Add(path);
			this.Listbox.EndInit();
		}

		private void Listbox_OnMouseDoubleClick(object sender, MouseButtonEventArgs e) {
			// Setting DialogResult closes a window opened with ShowDialog and makes that call
			// return this value, so a double-click acts like OK.
			this.DialogResult = true;
		}

		private void Button_Cancel_OnClick(object sender, RoutedEventArgs e) {
			this.DialogResult = false;
		}

		private void Button_OK_OnClick(object sender, RoutedEventArgs e) {
			this.DialogResult = true;
		}

	}

}
