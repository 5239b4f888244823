/*
 * Holds a JavaScript snippet, meant to run when each WebView2 document is created, that sends
 * console calls, window errors, unhandled promise rejections, BroadcastChannel traffic and unload
 * events to the host through chrome.webview.postMessage with action 'appLog'. Each relayed message
 * is prefixed with a random three-character window id, so lines from different windows can be told
 * apart. Messages that contain one of the TRACE phrases get up to 14 stack frames appended. A
 * window flag turns a second injection into a no-op. A one-second timer puts the console wrappers
 * back for 25 ticks if page code replaces them. Enabled is the on/off gate for the relay.
 */
using System;
using Microsoft.Win32;

namespace BrameNex.Helper
{
    /// <summary>
    /// WebView2 ke liye JS-console capture.
    ///
    /// Kya karta hai: <see cref="ForwarderScript"/> ek document-created script hai jo console.*
    /// aur window error/unhandledrejection ko chrome.webview.postMessage ('appLog') se C# tak
    /// bubble karta hai, taake debug.log me har UI mismatch apne console error ke saath line ho
    /// (bina DevTools khole). <see cref="Enabled"/> abhi hamesha false deta hai.
    /// </summary>
    internal static class DiagnosticCapture
    {
        // JS capture script. Embedded as a const inside C# string so we don't need
        // a separate resource + copy step. Idempotent: a second injection does nothing.
        //   - Console levels: log, info, warn, error, debug — sab wrap hote hain.
        //   - window 'error': runtime errors.
        //   - window 'unhandledrejection': async errors / Promise rejection.
        public const string ForwarderScript = @"
            (function(){
              try {
                if (!window.chrome || !window.chrome.webview) return;
                if (window.__garritoCapInstalled) return;
                window.__garritoCapInstalled = true;
                var MAX = 4000;
                function fmt(a){
                  try {
                    return Array.prototype.map.call(a, function(x){
                      if (x instanceof Error) return (x.name+': '+x.message+'\n'+(x.stack||''));
                      if (typeof x === 'string') return x;
                      try { return JSON.stringify(x); } catch(e){ return String(x); }
                    }).join(' ').slice(0, MAX);
                  } catch(e){ return '(fmt fail)'; }
                }
                var WID = (function(){ try { return Math.random().toString(36).slice(2,5); } catch(e){ return 'w00'; } })();
                // offer-diag.log (offerDiagLog.js) bhi yahi id lagaye — dono files ki lines mil sakein.
                try { window.__garritoWid = WID; } catch(e){}
                function post(level, msg){
                  try { window.chrome.webview.postMessage({ action: 'appLog', data: { level: level, message: '#' + WID + ' ' + msg } }); } catch(e){}
                }
                var TRACE = [
                  'Call End',
                  'New call session started',
                  'call ended — asking C# to close now',
                  'REJECT tapped',
                  'userBusyCallEnd',
                  'Call aborted',
                  'CallEnd blocked'
                ];
                function stackOf(){
                  try {
                    var s = ((new Error()).stack || '').split('\n');
                    var out = [];
                    for (var i = 1; i < s.length && out.length < 14; i++) {
                      var L = (s[i] || '').trim();
                      if (L) out.push(L);
                    }
                    return out.join(' | ').slice(0, 3000);
                  } catch(e){ return '(no stack)'; }
                }
                function withTrace(m){
                  try {
                    for (var t = 0; t < TRACE.length; t++) {
                      if (m.indexOf(TRACE[t]) !== -1) return m + '  ↳STACK: ' + stackOf();
                    }
                  } catch(e){}
                  return m;
                }
                var LVLS = ['log','info','warn','error','debug'];
                var origConsole = {}, wrappers = {};
                LVLS.forEach(function(lvl){ origConsole[lvl] = console[lvl]; });
                LVLS.forEach(function(lvl){
                  wrappers[lvl] = function(){ try{ if(origConsole[lvl]) origConsole[lvl].apply(console, arguments); }catch(e){} post(lvl.toUpperCase(), withTrace(fmt(arguments))); };
                  console[lvl] = wrappers[lvl];
                });
                window.addEventListener('error', function(ev){
                  post('ERROR', '[onerror] ' + (ev.message||'') + ' @ ' + (ev.filename||'') + ':' + (ev.lineno||'') + ':' + (ev.colno||'') + (ev.error && ev.error.stack ? '\n'+ev.error.stack : ''));
                }, true);
                window.addEventListener('unhandledrejection', function(ev){
                  var r = ev.reason, s;
                  try { s = (r && r.stack) ? r.stack : (typeof r==='string'? r : JSON.stringify(r)); } catch(e){ s = String(r); }
                  post('ERROR', '[unhandledrejection] ' + s);
                }, true);
                // ── BROADCASTCHANNEL TRACE ────────────────────────────────────────────────
                // Kyun: outgoing call socket-connect ka intezar karte hue ~1.2s me `CallEnd()`
                // se mar jati hai, aur us se pehle log me KUCH bhi nahi hota. Source me CallEnd
                // ke 12 call sites hain — un me se sirf EK aisa hai jiske pehle koi console.log
                // nahi: BroadcastChannel('garrito-call') ka {type:'callCmd', action:'endCall'}
                // handler. Bhejne wala CallWindow ka `pagehide`/`beforeunload` → sendCmd('endCall')
                // lagta hai (yani ek window unload ho kar doosri window ki CHALTI call maar deti hai).
                // Stack obfuscated hai is liye naam se saabit nahi hota — to behaviour se karte hain:
                //   [BC-SEND] = is window ne kya bheja   |   [BC-RECV] = doosri window se kya aaya
                // Dono par #WID laga hoga, to bhejne/lene wali window bilkul saaf ho jayegi.
                try {
                  if (window.BroadcastChannel) {
                    var _origPost = window.BroadcastChannel.prototype.postMessage;
                    window.BroadcastChannel.prototype.postMessage = function(m){
                      try { post('LOG', '[BC-SEND] ch=' + this.name + ' ' + fmt([m]) + '  ↳STACK: ' + stackOf()); } catch(e){}
                      return _origPost.apply(this, arguments);
                    };
                    // Monitor channel: BroadcastChannel apne hi postMessage ko wapas deliver nahi
                    // karta, is liye yahan sirf DOOSRE documents ke messages aayenge — bilkul wahi
                    // jo hum dhoond rahe hain.
                    var _mon = new window.BroadcastChannel('garrito-call');
                    _mon.onmessage = function(ev){
                      try { post('LOG', '[BC-RECV] ch=garrito-call ' + fmt([ev && ev.data])); } catch(e){}
                    };
                  }
                } catch(e){ post('WARN', '[BC-trace] install failed: ' + (e && e.message)); }

                // ── DOCUMENT LIFECYCLE ────────────────────────────────────────────────────
                // capture:true + document-created par lagne ki wajah se ye app ke apne
                // pagehide/beforeunload listeners se PEHLE chalta hai — yani unload ke waqt
                // app ne jo bheja, uska tarteeb-waar record mil jayega.
                window.addEventListener('pagehide', function(){ post('LOG', '[LIFECYCLE] pagehide @ ' + location.search); }, true);
                window.addEventListener('beforeunload', function(){ post('LOG', '[LIFECYCLE] beforeunload @ ' + location.search); }, true);

                var tries = 0;
                var iv = setInterval(function(){
                  tries++;
                  LVLS.forEach(function(lvl){ if (console[lvl] !== wrappers[lvl]) { try { console[lvl] = wrappers[lvl]; } catch(e){} } });
                  if (tries >= 25) clearInterval(iv);
                }, 1000);
                post('INFO', '[C#-capture] forwarder installed @ ' + location.href + ' | readyState=' + document.readyState);
              } catch(e){}
            })();";

        /// <summary>JS-console↔C# log relay on hai ya nahi. WIP harness only — default OFF,
        /// kyunki ye debug.log ko spam karta hai.</summary>
        public static bool Enabled()
        {
            // The result is a constant, so the gate reports off on every call and reads no
            // setting; enabling the relay means changing this return value.
            return false; // WIP-only, off by default.
        }
    }
}
