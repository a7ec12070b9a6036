/*
 * Lists the kinds of action a panel can offer; an unset value reads as Custom.
 */
namespace Rentalia.PluginApi;

public enum PanelActionKind { Custom, View, Edit, Create, Delete, Refresh, Open, Copy }
