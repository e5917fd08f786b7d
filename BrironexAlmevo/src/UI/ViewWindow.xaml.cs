/*
 * Lets the user choose which 3D views to take along as scenes. BindScenes adds one tick box per 3D
 * view name in the controller's document, ticked if the name is already in
 * UserData.m_SelectedViews. Save_Click replaces that list with the ticked names.
 */
using Brironex.Almevo.Controller;
using Brironex.Almevo.User;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Brironex.Almevo.UI
{
    /// <summary>
    /// Lists the document's 3D views with a tick box each; saving keeps the ticked names in
    /// UserData.m_SelectedViews.
    /// </summary>
    public partial class ViewWindow : Window
    {
        readonly ViewController m_Controller;

        internal ViewWindow(ViewController controller)
        {
            InitializeComponent();
            m_Controller = controller;
        }

        public void BindScenes()
        {
            var selected = UserData.Instance.m_SelectedViews;
            ViewList.Items.Clear();
            foreach (string name in Utils.GetAll3DViews(m_Controller.Document))
            {
                // Names kept from earlier that are no longer views in the document get no box, so
                // they drop out on the next save.
                ViewList.Items.Add(new CheckBox { Content = name, IsChecked = selected.Contains(name) });
            }
        }

        void Save_Click(object sender, RoutedEventArgs e)
        {
            var selected = UserData.Instance.m_SelectedViews;
            // The list is cleared in place, not replaced, so anything holding the same list
            // reference sees the new selection.
            selected.Clear();
            selected.AddRange(ViewList.Items.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Content));
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }
    }
}
