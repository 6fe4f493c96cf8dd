using SnipQueue.Utilities;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using static SnipQueue.Utilities.NativeMethods;
using Keys = System.Windows.Forms.Keys;

namespace SnipQueue.Services;

sealed class HotkeyService : IDisposable
{
    readonly HwndSource source; readonly KeyboardHook keyboardCallback;
    readonly CaptureKeys captureKeys=new();readonly Dispatcher dispatcher=Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Ids rotate among three values. A change registers under nextId, and the freed id becomes
    /// nextId, so one id is always spare. Changing capture once leaves captureId 3 and nextId 1.
    /// </summary>
    IntPtr hook;int captureId=1,pasteId=2,nextId=3;bool captureRegistered,pasteRegistered,consumingA,consumingEscape;
    readonly HotkeySettings settings;readonly Func<IntPtr,int,uint,uint,bool> register;
    readonly Action<IntPtr,int> unregister;
    internal string? RegistrationError{get;private set;}
    internal event Action? ShortcutsChanged;
    internal Shortcut CaptureShortcut{get;private set;}=Shortcut.CaptureDefault;
    internal Shortcut PasteShortcut{get;private set;}=Shortcut.PasteDefault;
    internal Func<bool> IsCaptureActive{get;set;}=()=>false;
    internal event Action? CapturePressed;internal event Action? CancelPressed;
    internal event Action<IntPtr>? BulkPastePressed;
    internal static bool KeyDown(int key)=>(GetAsyncKeyState(key)&0x8000)!=0;
    internal HotkeyService(HotkeySettings? settings=null,Func<IntPtr,int,uint,uint,bool>? register=null,Action<IntPtr,int>? unregister=null)
    {
        this.settings=settings??new();this.register=register??RegisterHotKey;
        this.unregister=unregister??((hwnd,id)=>UnregisterHotKey(hwnd,id));
        var loaded=this.settings.Load();CaptureShortcut=loaded.Capture;PasteShortcut=loaded.Paste;
        // ParentWindow -3 makes this a message-only window, used only to receive WM_HOTKEY.
        source=new(new("SnipQueue hotkeys"){ParentWindow=new(-3),WindowStyle=0,Width=0,Height=0});
        source.AddHook(HandleMessage);keyboardCallback=OnKeyboard;
    }
    internal void RegisterCapture()
    {
        // Seeds chord state from keys already held before the hook reports changes.
        foreach(var key in new[]{VK_LWIN,VK_RWIN,VK_LSHIFT,VK_RSHIFT,(int)Keys.A})captureKeys.Update(key,KeyDown(key));
        hook=SetWindowsHookEx(WH_KEYBOARD_LL,keyboardCallback,GetModuleHandle(null),0);
        if(hook==IntPtr.Zero)throw new Win32Exception(Marshal.GetLastWin32Error(),"Cannot register capture keys. Restart SnipQueue.");
        // If capture stays unregistered, the hook installed above handles the default chord.
        captureRegistered=register(source.Handle,captureId,CaptureShortcut.Modifiers|MOD_NOREPEAT,CaptureShortcut.Key);
        if(!captureRegistered&&CaptureShortcut!=Shortcut.CaptureDefault)
        {
            RegistrationError="Saved Capture shortcut is unavailable. Using "+Shortcut.CaptureDefault+".";
            CaptureShortcut=Shortcut.CaptureDefault;
            captureRegistered=register(source.Handle,captureId,CaptureShortcut.Modifiers|MOD_NOREPEAT,CaptureShortcut.Key);
        }
    }
    internal void RegisterPaste()
    {
        // Paste is never registered on the capture shortcut, and it falls back to its default only
        // if capture isn't holding it. With no hook fallback, a final failure throws.
        pasteRegistered=PasteShortcut!=CaptureShortcut&&register(source.Handle,pasteId,PasteShortcut.Modifiers|MOD_NOREPEAT,PasteShortcut.Key);
        if(!pasteRegistered&&PasteShortcut!=Shortcut.PasteDefault&&CaptureShortcut!=Shortcut.PasteDefault)
        {
            RegistrationError="Saved Paste All shortcut is unavailable. Using "+Shortcut.PasteDefault+".";
            PasteShortcut=Shortcut.PasteDefault;
            pasteRegistered=register(source.Handle,pasteId,PasteShortcut.Modifiers|MOD_NOREPEAT,PasteShortcut.Key);
        }
        if(!pasteRegistered)throw new Win32Exception(Marshal.GetLastWin32Error(),$"{PasteShortcut} is unavailable. Close the other application using it, then restart SnipQueue.");
    }
    internal string? ChangeShortcut(bool capture,Shortcut requested)
    {
        dispatcher.VerifyAccess();
        if(!requested.IsValid)return "Use Ctrl, Alt or Win with a letter/number, or F1–F11. Ctrl + V is reserved for pasting.";
        if(requested==(capture?PasteShortcut:CaptureShortcut))return "Capture and Paste All must use different shortcuts.";
        if(requested==(capture?CaptureShortcut:PasteShortcut))return null;
        int candidate=nextId;
        bool candidateRegistered=register(source.Handle,candidate,requested.Modifiers|MOD_NOREPEAT,requested.Key);
        // A failed registration is still accepted for the capture default while the keyboard hook
        // is installed, because the hook serves that chord whenever capture is unregistered.
        if(!candidateRegistered&&!(capture&&requested==Shortcut.CaptureDefault&&hook!=IntPtr.Zero))
            return "That shortcut is unavailable. Your previous shortcut is unchanged.";
        try
        {
            // Saving comes before the old registration is dropped. A failed save therefore leaves
            // the previous shortcut working, and only the candidate is undone.
            settings.Save(new(capture?requested:CaptureShortcut,capture?PasteShortcut:requested));
        }
        catch(Exception ex)
        {
            if(candidateRegistered)unregister(source.Handle,candidate);
            return "Could not save shortcut. Previous shortcut kept. "+ex.Message;
        }
        int oldId=capture?captureId:pasteId;
        if(capture?captureRegistered:pasteRegistered)unregister(source.Handle,oldId);
        nextId=oldId;
        // consumingA is cleared so a held A isn't swallowed after the switch. Paste can set true
        // because only capture may proceed unregistered.
        if(capture){captureId=candidate;CaptureShortcut=requested;captureRegistered=candidateRegistered;consumingA=false;}
        else{pasteId=candidate;PasteShortcut=requested;pasteRegistered=true;}
        RegistrationError=null;ShortcutsChanged?.Invoke();return null;
    }
    IntPtr HandleMessage(IntPtr hwnd,int message,IntPtr wParam,IntPtr lParam,ref bool handled)
    {
        // The registered flag and current shortcut are checked too, so a message for an id just
        // unregistered or reassigned is ignored.
        if(message==WM_HOTKEY&&wParam.ToInt32()==captureId&&captureRegistered&&Matches(lParam,CaptureShortcut))
        {handled=true;CapturePressed?.Invoke();}
        else if(message==WM_HOTKEY&&wParam.ToInt32()==pasteId&&pasteRegistered&&Matches(lParam,PasteShortcut))
        {handled=true;BulkPastePressed?.Invoke(GetForegroundWindow());}
        return IntPtr.Zero;
    }
    static bool Matches(IntPtr value,Shortcut shortcut)
        =>((value.ToInt64()>>16)&0xffff)==shortcut.Key&&(value.ToInt64()&0x0f)==shortcut.Modifiers;
    IntPtr OnKeyboard(int code,IntPtr wParam,IntPtr lParam)
    {
        if(code<0)return CallNextHookEx(hook,code,wParam,lParam);
        var info=Marshal.PtrToStructure<LowLevelKey>(lParam);
        // Events with this flag pass before any state changes, so they never start a chord or
        // consume Escape.
        if((info.Flags&0x10)!=0)return CallNextHookEx(hook,code,wParam,lParam);
        bool down=wParam.ToInt32() is WM_KEYDOWN or WM_SYSKEYDOWN,up=wParam.ToInt32() is WM_KEYUP or WM_SYSKEYUP;
        if(!down&&!up)return CallNextHookEx(hook,code,wParam,lParam);
        // While capture is active, Escape is blocked from press to release. CancelPressed is
        // queued once, and repeats and the key-up are blocked too.
        if(info.Key==VK_ESCAPE&&(consumingEscape||(down&&IsCaptureActive())))
        {
            // The callback only queues work on the dispatcher and returns at once.
            if(down&&!consumingEscape){consumingEscape=true;dispatcher.BeginInvoke(DispatcherPriority.Send,()=>CancelPressed?.Invoke());}
            if(up)consumingEscape=false;
            return 1;
        }
        // Read before updating, so the chord fires once on entering it rather than on every
        // repeat.
        var before=captureKeys.ChordDown;
        foreach(var key in new[]{VK_LWIN,VK_RWIN,VK_LSHIFT,VK_RSHIFT})captureKeys.Update(key,KeyDown(key));
        captureKeys.Update((int)info.Key,down);
        // After a chord fires, repeats and the release of A stay blocked until A goes up.
        bool suppress=!captureRegistered&&info.Key==(int)Keys.A&&consumingA;
        // Fires only while capture is unregistered, on the key-down that newly completes the
        // chord, and never with Ctrl or Alt held. A is swallowed only when A completes the chord;
        // a completing Win or Shift passes through.
        if(!captureRegistered&&down&&info.Key is ((uint)Keys.ShiftKey or (uint)Keys.A or VK_LWIN or VK_RWIN or VK_LSHIFT or VK_RSHIFT)&&
            captureKeys.ChordDown&&!before&&!KeyDown(VK_CONTROL)&&!KeyDown(VK_MENU))
        {consumingA=true;suppress=info.Key==(int)Keys.A;dispatcher.BeginInvoke(DispatcherPriority.Input,()=>CapturePressed?.Invoke());}
        if(up&&info.Key==(int)Keys.A)consumingA=false;
        return suppress?1:CallNextHookEx(hook,code,wParam,lParam);
    }
    public void Dispose()
    {
        if(hook!=IntPtr.Zero)UnhookWindowsHookEx(hook);
        if(captureRegistered)unregister(source.Handle,captureId);
        if(pasteRegistered)unregister(source.Handle,pasteId);
        source.RemoveHook(HandleMessage);source.Dispose();
    }
}
sealed record Shortcut(uint Modifiers,uint Key)
{
    internal static readonly Shortcut CaptureDefault=new(MOD_SHIFT|MOD_WIN,(uint)Keys.A),PasteDefault=new(MOD_CONTROL|MOD_SHIFT,(uint)Keys.B);
    /// <summary>
    /// A plain Shift + letter fails because Ctrl, Alt or Win is required unless the key is F1–F11.
    /// Ctrl + V alone is rejected.
    /// </summary>
    internal bool IsValid=>((Modifiers&~(MOD_WIN|MOD_CONTROL|MOD_ALT|MOD_SHIFT))==0)&&(Key is>=(uint)Keys.A and<=(uint)Keys.Z or>=(uint)Keys.D0 and<=(uint)Keys.D9 or>=(uint)Keys.F1 and<=(uint)Keys.F11)&&((Modifiers&(MOD_CONTROL|MOD_ALT|MOD_WIN))!=0||Key is>=(uint)Keys.F1 and<=(uint)Keys.F11)&&!(Modifiers==MOD_CONTROL&&Key==(uint)Keys.V);
    public override string ToString()
    {
        var parts=new System.Collections.Generic.List<string>();
        if((Modifiers&MOD_WIN)!=0)parts.Add("Win");if((Modifiers&MOD_CONTROL)!=0)parts.Add("Ctrl");
        if((Modifiers&MOD_ALT)!=0)parts.Add("Alt");if((Modifiers&MOD_SHIFT)!=0)parts.Add("Shift");
        // Letter and digit key codes equal their characters. F1 is code 112, so Key-111 gives the
        // F number.
        parts.Add(Key>=(uint)Keys.F1?"F"+(Key-111):((char)Key).ToString());
        return string.Join(" + ",parts);
    }
    internal static bool TryParse(string text,out Shortcut shortcut)
    {
        uint modifiers=0,key=0;
        foreach(var part in text.Split('+').Select(p=>p.Trim().ToUpperInvariant()))
        {
            var modifier=part switch{"WIN"=>MOD_WIN,"CTRL" or "CONTROL"=>MOD_CONTROL,"ALT"=>MOD_ALT,"SHIFT"=>MOD_SHIFT,_=>0u};
            if(modifier!=0)
            {
                if((modifiers&modifier)!=0){shortcut=CaptureDefault;return false;}
                modifiers|=modifier;
            }
            else
            {
                if(key is not 0){shortcut=CaptureDefault;return false;}
                if(part.Length==1)key=part[0];
                else if(part.StartsWith('F')&&uint.TryParse(part[1..],out var fn)&&fn is >=1 and <=11)key=111+fn;
                else{shortcut=CaptureDefault;return false;}
            }
        }
        // "ctrl + shift + b" yields Ctrl|Shift with key 66. An invalid result is still returned
        // here, together with false.
        shortcut=new(modifiers,key);return shortcut.IsValid;
    }
}
sealed record ShortcutOptions(Shortcut Capture,Shortcut Paste)
{
    internal static ShortcutOptions Defaults=>new(Shortcut.CaptureDefault,Shortcut.PasteDefault);
    /// <summary>
    /// Property patterns also reject nulls left by JSON with a missing property.
    /// </summary>
    internal bool IsValid=>Capture is{IsValid:true}&&Paste is{IsValid:true}&&Capture!=Paste;
}
sealed class HotkeySettings
{
    readonly string path;
    internal HotkeySettings(string? path=null)=>this.path=path??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SnipQueue","hotkeys.json");
    internal ShortcutOptions Load()
    {
        // A missing, unreadable or malformed file, JSON null, or invalid values all yield the
        // defaults.
        try{var value=System.Text.Json.JsonSerializer.Deserialize<ShortcutOptions>(File.ReadAllText(path));return value!=null&&value.IsValid?value:ShortcutOptions.Defaults;}
        catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException){return ShortcutOptions.Defaults;}
    }
    internal void Save(ShortcutOptions value)
    {
        if(!value.IsValid)throw new ArgumentException("Invalid shortcuts.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        // Moving a finished temp file over the target means readers see the whole old or new file.
        // The finally removes the temp if the move failed.
        try{File.WriteAllText(temporary,System.Text.Json.JsonSerializer.Serialize(value));File.Move(temporary,path,true);}
        finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
}
