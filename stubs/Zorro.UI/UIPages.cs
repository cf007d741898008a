// Stand-in for the game's Zorro.UI page system: pages, a page handler that switches between them
// with a transition, and the transitions.
using UnityEngine;

namespace Zorro.UI
{
    public abstract class PageBase : MonoBehaviour
    {
        public virtual void OnPageEnter()
        {
        }

        public virtual void OnPageEntered()
        {
        }

        public virtual void OnPageExit()
        {
        }
    }

    public class UIPage : PageBase
    {
    }

    public interface IHaveParentPage
    {
        (UIPage, PageTransistion) GetParentPage();
    }

    public abstract class PageTransistion
    {
        public abstract void Transistion(PageBase oldSubPage, PageBase newSubPage);
    }

    /// <summary>
    /// Hides the old page and shows the new one.
    /// </summary>
    public class SetActivePageTransistion : PageTransistion
    {
        public override void Transistion(PageBase oldSubPage, PageBase newSubPage)
        {
            if (oldSubPage != null)
            {
                oldSubPage.OnPageExit();
                oldSubPage.gameObject.SetActive(false);
            }

            newSubPage.gameObject.SetActive(true);
            newSubPage.OnPageEnter();
            newSubPage.OnPageEntered();
        }
    }

    public class UIPageHandler : MonoBehaviour
    {
        public UIPage currentPage { get; private set; }

        public void TransistionToPage(UIPage page, PageTransistion transition)
        {
            if (page == null)
            {
                return;
            }

            UIPage old = currentPage;
            currentPage = page;
            transition.Transistion(old == page ? null : old, page);
        }

        /// <summary>
        /// The back input: goes to the current page's parent page, when it names one.
        /// </summary>
        public void GoBack()
        {
            if (currentPage is IHaveParentPage child)
            {
                (UIPage parent, PageTransistion transition) = child.GetParentPage();
                if (parent != null && parent != currentPage)
                {
                    TransistionToPage(parent, transition ?? new SetActivePageTransistion());
                }
            }
        }
    }
}
