// Scripts and Canvas name the keys as KeyCodes, which are WPF's keys.
global using KeyCodes = System.Windows.Input.Key;
