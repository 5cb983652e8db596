/*
 * Stand-in for the outside EplusE MVVM library: the base of a view model bound to one view.
 */
namespace EplusE.UI.MVVM
{
    public abstract class ViewModelBase : INPCBase
    {
        private string _Name;
        private object _TheView;

        protected ViewModelBase(string name)
        {
            _Name = name;
        }

        public string Name { get { return _Name; } set { Set(ref _Name, value); } }

        /// <summary>
        /// The view this view model is shown in.
        /// </summary>
        public object TheView { get { return _TheView; } set { Set(ref _TheView, value); } }

        /// <summary>
        /// Called before the view is shown.
        /// </summary>
        public virtual void OnViewLoading() { }

        /// <summary>
        /// Called once the view is shown.
        /// </summary>
        public virtual void OnViewLoaded() { }
    }
}
