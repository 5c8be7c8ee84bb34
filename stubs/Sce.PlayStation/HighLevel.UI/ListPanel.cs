// Stand-in for the PlayStation Mobile SDK: the UI toolkit's list panel. UpdateItems makes every item
// anew with the creator, runs the updater on it and stacks the items top to bottom by their heights.
using System.Collections.ObjectModel;

namespace Sce.PlayStation.HighLevel.UI
{
    public delegate ListPanelItem ListItemCreator();
    public delegate void ListItemUpdater(ListPanelItem item);

    public class ListPanel : ContainerWidget
    {
        private ListItemCreator creator;
        private ListItemUpdater updater;

        public ListPanel()
        {
            Sections = new ListSectionCollection();
        }

        public ListSectionCollection Sections { get; set; }
        public int AllItemCount { get { return Sections.AllItemCount; } }
        /// <summary>
        /// ShowSection, ShowEmptySection and ScrollBarVisibility are only kept: unlike the SDK's
        /// panel, this one shows no section titles and never scrolls.
        /// </summary>
        public bool ShowSection { get; set; }
        public bool ShowEmptySection { get; set; }
        public ScrollBarVisibility ScrollBarVisibility { get; set; }

        public void SetListItemCreator(ListItemCreator creator)
        {
            this.creator = creator;
        }

        public void SetListItemUpdater(ListItemUpdater updater)
        {
            this.updater = updater;
        }

        public void UpdateItems()
        {
            Children.Clear();
            int index = 0;
            float y = 0;
            for (int s = 0; s < Sections.Count; s++) {
                for (int i = 0; i < Sections[s].ItemCount; i++) {
                    ListPanelItem item = this.creator();
                    item.Index = index++;
                    item.SectionIndex = s;
                    item.IndexInSection = i;
                    if (this.updater != null) this.updater(item);
                    // No space is left for headers between sections: two sections of two 50-high
                    // items sit at y 0, 50, 100 and 150.
                    item.SetPosition(0, y);
                    y += item.Height;
                    AddChildLast(item);
                }
            }
        }
    }

    public class ListPanelItem : Panel
    {
        /// <summary>
        /// The index over all sections.
        /// </summary>
        public virtual int Index { get; set; }
        public virtual int IndexInSection { get; set; }
        public int SectionIndex { get; set; }
    }

    public class ListSection
    {
        public ListSection()
        {
        }

        public ListSection(string title, int itemCount)
        {
            Title = title;
            ItemCount = itemCount;
        }

        public string Title { get; set; }
        public int ItemCount { get; set; }
    }

    public class ListSectionCollection : Collection<ListSection>
    {
        public int AllItemCount
        {
            get { int n = 0; foreach (ListSection s in this) n += s.ItemCount; return n; }
        }
    }
}
