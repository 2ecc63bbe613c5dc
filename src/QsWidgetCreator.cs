/*
 * Creates or updates Qlik Sense sheet objects from widget definitions. Each widget is turned into
 * properties; an object that already has the same id is updated instead of created. New objects
 * are linked to a library item when ExtendsId is set, their children are built recursively, and
 * the top widget is then placed on the sheet grid. An update of an existing top widget sets
 * properties and position but does not touch its children.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using QopsModule.Helpers;
using Qlik.Engine;
using Qlik.Sense.Client;

namespace QopsModule
{
	public class QsWidgetCreator
    {
        /// <summary>
        /// Static and not set here; it must be assigned before CreateWidget runs.
        /// </summary>
        public static Logger Logger { get; set; }

        /// <summary>
        /// Create a new widget inside given sheet
        /// </summary>
        public static void CreateWidget(ISheet sheet, QSWidget widget, string appId, QopsMode mode)
        {
            Logger.LogInformation("Working with widget " + widget.Id);

            var widgetProperties = widget.ToProperties(appId, mode);

            Logger.LogDebug(widget.WidgetJson);

            if (widgetProperties == null)
            {
                throw new Exception("Invalid json for widget");
            }

            // This removes the flashy odd behavior
            using (sheet.SuspendedLayout)
            {
                // This query is lazy, so Any() and each First() call query the sheet's children
                // again.
                var existingWidget = sheet.GetChildInfos().Where(x => x.Id == widget.Id).Select(x => sheet.GetChild(x.Id));

                // This methods removes the double rendering
                if (existingWidget.Any())
                {
                    existingWidget.First().SetProperties(widgetProperties);
                    SetPosition(sheet, existingWidget.First(), widget);

                    return;
                }
                // Normal creation of the widget
                
                var createdWidget = sheet.CreateChild<GenericObject>(widgetProperties);

                // If there is sn-library-reference field place inside 'visualization' we then
                // add a link between the visualization and the library item
                if (!string.IsNullOrEmpty(widgetProperties.ExtendsId))
                {
                    createdWidget.Link(widgetProperties.ExtendsId);
                }

                foreach (QSWidget child in widget.ChildrenFull)
                {
                    // The layout-container flag is decided by the top widget's type and passed
                    // unchanged to every descendant.
                    CreateChild(createdWidget, child, appId, mode, widget.Type == "sn-layout-container");
                }
                SetPosition(sheet, createdWidget, widget);
            }
        }

        private static void CreateChild(GenericObject parent, QSWidget child, string appId, QopsMode mode, bool isLayoutContainer)
        {
            Logger.LogInformation("Creating " + child.Id + " from " + parent.Id);
            var childProperties = child.ToProperties(appId, mode);
            Logger.LogDebug(child.WidgetJson);
            if (childProperties == null)
            {
                throw new Exception("Invalid json for widget");
            }

            // A child whose id already exists is only updated, and its own children are skipped.
            var existingChild = parent.GetChildInfos().Where(x => x.Id == child.Id).Select(x => parent.GetChild(x.Id));

            // This methods removes the double rendering
            if (existingChild.Any())
            {
                existingChild.First().SetProperties(childProperties);

                return;
            }

            var childWidget = parent.CreateChild<GenericObject>(childProperties);
            // Inside a layout container, descendants are never linked to library items.
            if (!string.IsNullOrEmpty(childProperties.ExtendsId) && !isLayoutContainer)
            {
                childWidget.Link(childProperties.ExtendsId);
            }

            foreach (QSWidget grandchild in child.ChildrenFull)
            {
                // Recursion follows ChildrenFull to any depth, creating each level under its new
                // parent.
                CreateChild(childWidget, grandchild, appId, mode, isLayoutContainer);
            }
        }

        private static void SetPosition(ISheet sheet, IGenericObject createdWidget, QSWidget widget)
        {
            // Any negative column, row, width or height leaves the widget wherever the sheet put
            // it.
            if (widget.Column < 0 || widget.Row < 0 || widget.Width < 0 || widget.Height < 0)
            {
                return;
            }

            using (sheet.SuspendedLayout)
            {
                var cell = sheet.CellFor(createdWidget);

                cell.SetPosition(widget.Column, widget.Row);
                cell.SetSize(widget.Width, widget.Height);
            }
        }
    }
}
