/*
 * Lets the user choose the target of an upload. BindProjectList fills the organisation list, and
 * selecting an organisation runs Org_Changed, which fills the project list. Both handlers write
 * the choice to UserData, where later requests read it. Earlier choices are restored by ID,
 * falling back to the first entry. Buttons hand work to UploadController, and that controller's
 * answers (OnUploadStart, CannotUploadAlert) are marshalled through the Dispatcher.
 */
using Brironex.Almevo.Controller;
using Brironex.Almevo.User;
using Brironex.Almevo.WebData;
using Brironex.Almevo.WebResponse;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Brironex.Almevo.UI
{
    /// <summary>
    /// Chooses the organisation and project to upload to; the choice is kept in UserData
    /// (m_SelectedOrg, m_SelectedProject), where GetSelectedOrg, GetOrgID and GetProjectID read it.
    /// </summary>
    public partial class UploadWindow : Window
    {
        readonly UploadController m_Controller;

        internal UploadWindow(UploadController controller)
        {
            InitializeComponent();
            m_Controller = controller;
        }

        /// <summary>
        /// Fills the organisations from UserData.Orgs and selects the one chosen before, else the
        /// first.
        /// </summary>
        public void BindProjectList()
        {
            Dispatcher.Invoke(() =>
            {
                UserData data = UserData.Instance;
                // This is read before the list is replaced, because setting SelectedItem below
                // runs Org_Changed, which overwrites m_SelectedOrg.
                long orgId = data.GetOrgID();
                List<Org> orgs = data.Orgs.ToList();
                OrgList.ItemsSource = orgs;
                // With organisations 7 and 9 and 9 chosen before, 9 is selected again; if 9 is
                // gone, 7 is taken. An empty list leaves nothing selected.
                OrgList.SelectedItem = orgs.FirstOrDefault(o => o.OrgId == orgId) ?? orgs.FirstOrDefault();
            });
        }

        void Org_Changed(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as from an empty list, is ignored and leaves UserData
            // unchanged.
            if (!(OrgList.SelectedItem is Org org))
                return;
            UserData data = UserData.Instance;
            // This is read before ProjectList is refilled, since that runs Project_Changed. A
            // project ID from another organisation matches nothing, so the first project is
            // chosen.
            long projectId = data.GetProjectID();
            data.m_SelectedOrg = org;
            List<Project> projects = org.Projects ?? new List<Project>();
            ProjectList.ItemsSource = projects;
            ProjectList.SelectedItem = projects.FirstOrDefault(p => p.ProjectId == projectId) ?? projects.FirstOrDefault();
            // Project_Changed ignores a null selection, so this line is what clears
            // m_SelectedProject when the organisation has no projects.
            data.m_SelectedProject = ProjectList.SelectedItem as Project;
        }

        void Project_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (ProjectList.SelectedItem is Project project)
                UserData.Instance.m_SelectedProject = project;
        }

        void Upload_Click(object sender, RoutedEventArgs e)
        {
            m_Controller.Upload();
        }

        void Refresh_Click(object sender, RoutedEventArgs e)
        {
            m_Controller.RefreshProjects();
        }

        void Logout_Click(object sender, RoutedEventArgs e)
        {
            m_Controller.Logout();
        }

        /// <summary>
        /// The upload is allowed: the dialog closes and the export starts.
        /// </summary>
        public void OnUploadStart()
        {
            Dispatcher.Invoke(() =>
            {
                // The dialog closes before ContinueUpload runs, so it is already gone when the
                // export begins.
                Close();
                m_Controller.ContinueUpload();
            });
        }

        public void CannotUploadAlert(string message)
        {
            // Owning the message box by this window keeps it above the dialog.
            Dispatcher.Invoke(() => MessageBox.Show(this, message, "Almevo"));
        }
    }
}
