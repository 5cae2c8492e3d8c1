using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;

namespace NortaRio.Services;

/// <summary>
/// Manager for menus and menu items.
/// Uses NativeMenu APIs for macOS global menu support.
/// </summary>
public static class MenuManager
{
    /// <summary>
    /// Null until Initialize runs; AddMenu throws until then, while the keyed methods work on
    /// whatever has been registered.
    /// </summary>
    private static NativeMenu? _mainMenu;
    /// <summary>
    /// One flat key space for every menu, submenu and item at any depth, so reusing a key silently
    /// repoints it at the newer item and leaves the older one in its menu but untracked.
    /// </summary>
    private static Dictionary<string, NativeMenuItem> _menuItems = new();
    
    /// <summary>
    /// Initialize the MenuManager with the main NativeMenu.
    /// </summary>
    public static void Initialize(NativeMenu mainMenu)
    {
        _mainMenu = mainMenu;
    }
    
    /// <summary>
    /// Register a menu item instance for later manipulation.
    /// Useful for items loaded from XAML that need to be referenced later.
    /// </summary>
    public static void Register(string key, NativeMenuItem item)
    {
        // Overwrites any item already under this key; the old item stays in its menu.
        _menuItems[key] = item;
    }
    
    /// <summary>
    /// Add a top-level menu.
    /// </summary>
    public static NativeMenuItem AddMenu(string key, string header)
    {
        if (_mainMenu == null)
            throw new InvalidOperationException("MenuManager not initialized");
        
        var menu = new NativeMenuItem
        {
            Header = header,
            Menu = new NativeMenu()
        };
        // Appended after any menus already present, so the order of AddMenu calls is the order on
        // the bar.
        _mainMenu.Items.Add(menu);
        _menuItems[key] = menu;
        return menu;
    }
    
    /// <summary>
    /// Add a menu item to a parent menu.
    /// </summary>
    public static NativeMenuItem AddMenuItem(string parentKey, string key, string header, EventHandler? clickHandler = null)
    {
        if (!_menuItems.TryGetValue(parentKey, out var parent))
            throw new ArgumentException($"Menu '{parentKey}' not found");
        
        // A plain item becomes a parent the first time something is added under it.
        if (parent.Menu == null)
            parent.Menu = new NativeMenu();
        
        var item = new NativeMenuItem { Header = header };
        
        if (clickHandler != null)
            item.Click += clickHandler;
        
        parent.Menu.Items.Add(item);
        _menuItems[key] = item;
        return item;
    }
    
    /// <summary>
    /// Insert a menu item at a specific index.
    /// </summary>
    public static NativeMenuItem InsertMenuItem(string parentKey, int index, string key, string header, EventHandler? clickHandler = null)
    {
        if (!_menuItems.TryGetValue(parentKey, out var parent))
            throw new ArgumentException($"Menu '{parentKey}' not found");
        
        if (parent.Menu == null)
            parent.Menu = new NativeMenu();
        
        var item = new NativeMenuItem { Header = header };
        
        if (clickHandler != null)
            item.Click += clickHandler;
        
        // Index is within the parent's current items, separators included, so separators shift it.
        parent.Menu.Items.Insert(index, item);
        _menuItems[key] = item;
        return item;
    }

    /// <summary>
    /// Add a separator to a menu.
    /// </summary>
    public static void AddSeparator(string parentKey)
    {
        if (!_menuItems.TryGetValue(parentKey, out var parent))
            throw new ArgumentException($"Menu '{parentKey}' not found");
        
        if (parent.Menu == null)
            parent.Menu = new NativeMenu();
        
        // Separators are never keyed, so they can't be removed or found later through this
        // manager.
        parent.Menu.Items.Add(new NativeMenuItemSeparator());
    }
    
    /// <summary>
    /// Remove a menu item.
    /// </summary>
    public static void RemoveMenuItem(string key)
    {
        // An unknown key is ignored rather than treated as an error.
        if (!_menuItems.TryGetValue(key, out var item))
            return;
        
        // Find parent menu and remove
        foreach (var menuItem in _menuItems.Values)
        {
            // Only parents that are themselves tracked are searched; an item under an untracked
            // parent stays in its menu and is only forgotten here.
            if (menuItem.Menu?.Items.Contains(item) == true)
            {
                menuItem.Menu.Items.Remove(item);
                break;
            }
        }
        
        _mainMenu?.Items.Remove(item);
        
        // Child items of a removed submenu keep their keys and can still be changed, though no
        // longer shown.
        _menuItems.Remove(key);
    }
    
    /// <summary>
    /// Get a menu item by key.
    /// </summary>
    public static NativeMenuItem? GetMenuItem(string key)
    {
        // Null for an unknown key, never a throw.
        _menuItems.TryGetValue(key, out var item);
        return item;
    }
    
    /// <summary>
    /// Show or hide a menu.
    /// </summary>
    public static void SetVisible(string key, bool visible)
    {
        if (_menuItems.TryGetValue(key, out var item))
        {
            item.IsVisible = visible;
        }
    }
    
    /// <summary>
    /// Enable or disable a menu item.
    /// </summary>
    public static void SetEnabled(string key, bool enabled)
    {
        if (_menuItems.TryGetValue(key, out var item))
        {
            item.IsEnabled = enabled;
        }
    }
    
    /// <summary>
    /// Update menu item header.
    /// </summary>
    public static void SetHeader(string key, string header)
    {
        if (_menuItems.TryGetValue(key, out var item))
        {
            item.Header = header;
        }
    }
    
    /// <summary>
    /// Clear all items from a menu.
    /// </summary>
    public static void ClearMenu(string key)
    {
        if (!_menuItems.TryGetValue(key, out var menuItem))
            return;
        
        if (menuItem.Menu == null)
            return;
        
        // Remove all child menu items from tracking
        var itemsToRemove = _menuItems.Where(kvp => menuItem.Menu.Items.Contains(kvp.Value)).Select(kvp => kvp.Key).ToList();
        foreach (var childKey in itemsToRemove)
        {
            _menuItems.Remove(childKey);
        }
        
        // Clearing also drops separators and any untracked items.
        menuItem.Menu.Items.Clear();
    }
    
    /// <summary>
    /// Add a submenu to a parent menu.
    /// </summary>
    public static NativeMenuItem AddSubMenu(string parentKey, string key, string header)
    {
        if (!_menuItems.TryGetValue(parentKey, out var parent))
            throw new ArgumentException($"Menu '{parentKey}' not found");
        
        if (parent.Menu == null)
            parent.Menu = new NativeMenu();
        
        var subMenu = new NativeMenuItem
        {
            Header = header,
            Menu = new NativeMenu()
        };
        
        parent.Menu.Items.Add(subMenu);
        _menuItems[key] = subMenu;
        return subMenu;
    }
    
    /// <summary>
    /// Add recent file menu items.
    /// </summary>
    public static void AddRecentFiles(string parentKey, IEnumerable<string> filePaths, EventHandler clickHandler)
    {
        // Does nothing if the parent is unknown or has no submenu yet, unlike the Add methods,
        // which throw or create one.
        if (GetMenuItem(parentKey)?.Menu is not { } parentMenu)
            return;

        // Remove existing recent-file items
        var staleItems = new List<NativeMenuItem>();
        var staleKeys = new List<string>();
        foreach (var kvp in _menuItems)
        {
            // Only recent-file items inside this parent are replaced; other items in it, such as a
            // clear command, stay where they are.
            if (kvp.Key.StartsWith("RecentFile_") && parentMenu.Items.Contains(kvp.Value))
            {
                staleItems.Add(kvp.Value);
                staleKeys.Add(kvp.Key);
            }
        }

        foreach (var staleItem in staleItems)
            parentMenu.Items.Remove(staleItem);

        foreach (var staleKey in staleKeys)
            _menuItems.Remove(staleKey);

        // Keys restart at RecentFile_0 on every call, so they match the position in the list just
        // passed in.
        var index = 0;
        foreach (var filePath in filePaths)
        {
            // Only the file name is shown, so two paths with the same name look alike; the handler
            // has to tell them apart from the sender item.
            var fileName = Path.GetFileName(filePath);
            var item = new NativeMenuItem { Header = fileName };
            // One handler for all items; it has to work out which file from the sender.
            item.Click += clickHandler;
            // New items go at the end of the parent menu, after anything that was kept.
            parentMenu.Items.Add(item);

            _menuItems[$"RecentFile_{index}"] = item;
            index++;
        }
    }
}
