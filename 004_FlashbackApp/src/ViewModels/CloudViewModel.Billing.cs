namespace Flashback.App.ViewModels;
