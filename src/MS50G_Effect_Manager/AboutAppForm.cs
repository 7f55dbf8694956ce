using System.Reflection;

namespace MS50G_Effect_Manager
{
	public partial class AboutAppForm
	{
		public AboutAppForm()
		{
			InitializeComponent();
			// The designer's placeholder texts take the assembly's version and copyright.
			Assembly assembly = Assembly.GetExecutingAssembly();
			VersioLabel.Text = "Version " + assembly.GetName().Version.ToString(3);
			CopyrightLabel.Text = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright;
		}
	}
}
