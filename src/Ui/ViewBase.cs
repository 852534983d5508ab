using System.Windows.Controls;

namespace TeldaLio.Ui
{
    /// <summary>
    /// Base of every tab page and overlay panel: a Grid the views fill in code, hosted by the main
    /// window.
    /// </summary>
    public class ViewBase : Grid
    {
        protected readonly MainWindow Main;

        public ViewBase(MainWindow main)
        {
            Main = main;
        }

        /// <summary>
        /// Redraws the view from the current state; views without such state keep this empty one.
        /// </summary>
        public virtual void Refresh()
        {
        }
    }
}
