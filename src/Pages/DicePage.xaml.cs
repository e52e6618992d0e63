using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;

namespace NortaVan.Pages
{
    public partial class DicePage : ContentPage
    {
        private int _diceCount;
        /// <summary>
        /// Supplied by the caller and completed here only through TrySetResult, so the first
        /// completion wins, whether it comes from a roll, the close button or leaving the page. May
        /// be null, so every use goes through ?.
        /// </summary>
        private TaskCompletionSource<int[]> _resultTcs;

        public DicePage(int diceCount, TaskCompletionSource<int[]> resultTcs)
        {
            InitializeComponent();
            _diceCount = diceCount;
            _resultTcs = resultTcs;

            // The handler is attached before the sensor is started. An accelerometer that is
            // already monitoring is left running at its current speed.
            if (Accelerometer.Default.IsSupported)
            {
                Accelerometer.Default.ShakeDetected += OnShakeDetected;
                if (!Accelerometer.Default.IsMonitoring)
                    Accelerometer.Default.Start(SensorSpeed.Default);
            }

            LoadDiceHtml();
        }

        private void LoadDiceHtml()
        {
            // The HTML is built once per page, so the dice count cannot change without a new page.
            DiceWebView.Source = new HtmlWebViewSource { Html = GetDiceHtml(_diceCount) };
        }

        private void OnShakeDetected(object sender, EventArgs e)
        {
            // Shake events arrive off the UI thread, and the WebView must be scripted on the main
            // thread. rollDice ignores calls while a roll is still animating, so repeated shakes
            // do not restart it; a roll it accepts sends eco://diceroll, which vibrates and plays
            // the sound once.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // The script's return value is not used; only the roll it starts matters.
                await DiceWebView.EvaluateJavaScriptAsync("rollDice()");
            });
        }

        private async void OnWebViewNavigating(object sender, WebNavigatingEventArgs e)
        {
            // Lower-casing makes the prefix checks case-insensitive; the digits of a result are
            // unaffected.
            var url = e.Url?.ToLower();
            if (string.IsNullOrEmpty(url)) return;

            if (url.StartsWith("eco://diceresult/"))
            {
                // Cancelling keeps the WebView on the dice page, since the URL is only a message.
                e.Cancel = true;
                var resultsStr = url.Replace("eco://diceresult/", "");
                var results = resultsStr.Split(',').Select(s => int.TryParse(s, out int v) ? v : 1).ToArray();
                // TrySetResult only completes the task once; a later result URL (a roll ending after
                // the close button) is ignored, so the page is closed only once.
                if (_resultTcs?.TrySetResult(results) == false) return;
                // Popping the page also runs OnDisappearing, whose TrySetResult then finds the
                // task already done and changes nothing.
                await CleanupAndClose();
            }
            else if (url.StartsWith("eco://diceroll"))
            {
                e.Cancel = true;
                // rollDice sends this at the start of every roll it accepts, before the faces
                // turn.
                await PlayDiceSound();
            }
        }

        private async Task PlayDiceSound()
        {
            try
            {
                // If the vibration call throws, the empty catch swallows it and playSound is
                // skipped for that roll.
                Vibration.Default.Vibrate(TimeSpan.FromMilliseconds(200));

                await DiceWebView.EvaluateJavaScriptAsync("playSound()");
            }
            catch { }
        }

        private async Task CleanupAndClose()
        {
            // The handler is removed here only while the sensor reports monitoring.
            // OnDisappearing, which the pop triggers, removes it again whenever the sensor is
            // supported.
            if (Accelerometer.Default.IsSupported && Accelerometer.Default.IsMonitoring)
                Accelerometer.Default.ShakeDetected -= OnShakeDetected;

            await Navigation.PopModalAsync(true);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (Accelerometer.Default.IsSupported)
                Accelerometer.Default.ShakeDetected -= OnShakeDetected;
            // Closed by the system back button: the caller still gets [0].
            _resultTcs?.TrySetResult(new[] { 0 });
        }

        /// <summary>
        /// Builds the page as an interpolated verbatim string: every CSS and script brace is
        /// doubled, so only {count} is substituted. Each die is an ol whose six li faces share one
        /// grid cell and are turned outward by their data-side rotation. A face numbered s holds s
        /// dots placed on a 3x3 grid. The die's data-roll selects a whole-die rotation that brings
        /// that face to the front.
        /// </summary>
        private string GetDiceHtml(int count)
        {
            // rollDice swaps each die between even-roll and odd-roll, whose rotations have
            // opposite signs. The transform therefore changes even when a value repeats, so the
            // turn animates again. The 1800 ms timeout outlasts both the 1.5 s and 1.25 s
            // transitions, so the result is sent after the dice stop. The close button stops its
            // click from reaching the body, which would otherwise start a roll. playSound ramps a
            // tone from 200 Hz to 80 Hz while its gain falls from 0.3 to 0.01 over 0.2 s.
            return $@"<!DOCTYPE html>
<html lang='ar'>
<head>
<meta charset='UTF-8'>
<meta name='viewport' content='width=device-width, initial-scale=1.0'>
<style>
* {{ margin: 0; padding: 0; vertical-align: baseline; }}
html {{ font-family: system-ui, sans-serif; }}
body {{
    background: linear-gradient(135deg, #10b981 0%, #059669 100%);
    display: grid; grid-template-columns: 1fr;
    height: 100vh; overflow: hidden; width: 100%;
    place-items: center;
}}
.dice {{
    align-items: center; display: grid;
    grid-gap: 2rem;
    grid-template-columns: repeat(auto-fit, minmax(8rem, 1fr));
    grid-template-rows: auto;
    justify-items: center; padding: 2rem;
    perspective: 600px;
}}
.die-list {{
    display: grid; grid-template-columns: 1fr; grid-template-rows: 1fr;
    height: 6rem; list-style-type: none;
    transform-style: preserve-3d; width: 6rem;
}}
.even-roll {{ transition: transform 1.5s ease-out; }}
.odd-roll {{ transition: transform 1.25s ease-out; }}
.die-item {{
    background-color: #fefefe;
    box-shadow: inset -0.35rem 0.35rem 0.75rem rgba(0,0,0,0.3),
                inset 0.5rem -0.25rem 0.5rem rgba(0,0,0,0.15);
    display: grid; grid-column: 1; grid-row: 1;
    grid-template-areas: 'one two three' 'four five six' 'seven eight nine';
    grid-template-columns: repeat(3, 1fr);
    grid-template-rows: repeat(3, 1fr);
    height: 100%; padding: 1rem; width: 100%;
}}
.dot {{
    align-self: center; background-color: #333;
    border-radius: 50%;
    box-shadow: inset -0.15rem 0.15rem 0.25rem rgba(0,0,0,0.5);
    display: block; height: 1.25rem; justify-self: center; width: 1.25rem;
}}
.even-roll[data-roll='1'] {{ transform: rotateX(360deg) rotateY(720deg) rotateZ(360deg); }}
.even-roll[data-roll='2'] {{ transform: rotateX(450deg) rotateY(720deg) rotateZ(360deg); }}
.even-roll[data-roll='3'] {{ transform: rotateX(360deg) rotateY(630deg) rotateZ(360deg); }}
.even-roll[data-roll='4'] {{ transform: rotateX(360deg) rotateY(810deg) rotateZ(360deg); }}
.even-roll[data-roll='5'] {{ transform: rotateX(270deg) rotateY(720deg) rotateZ(360deg); }}
.even-roll[data-roll='6'] {{ transform: rotateX(360deg) rotateY(900deg) rotateZ(360deg); }}
.odd-roll[data-roll='1'] {{ transform: rotateX(-360deg) rotateY(-720deg) rotateZ(-360deg); }}
.odd-roll[data-roll='2'] {{ transform: rotateX(-270deg) rotateY(-720deg) rotateZ(-360deg); }}
.odd-roll[data-roll='3'] {{ transform: rotateX(-360deg) rotateY(-810deg) rotateZ(-360deg); }}
.odd-roll[data-roll='4'] {{ transform: rotateX(-360deg) rotateY(-630deg) rotateZ(-360deg); }}
.odd-roll[data-roll='5'] {{ transform: rotateX(-450deg) rotateY(-720deg) rotateZ(-360deg); }}
.odd-roll[data-roll='6'] {{ transform: rotateX(-360deg) rotateY(-900deg) rotateZ(-360deg); }}
[data-side='1'] {{ transform: rotate3d(0,0,0,90deg) translateZ(4rem); }}
[data-side='2'] {{ transform: rotate3d(-1,0,0,90deg) translateZ(4rem); }}
[data-side='3'] {{ transform: rotate3d(0,1,0,90deg) translateZ(4rem); }}
[data-side='4'] {{ transform: rotate3d(0,-1,0,90deg) translateZ(4rem); }}
[data-side='5'] {{ transform: rotate3d(1,0,0,90deg) translateZ(4rem); }}
[data-side='6'] {{ transform: rotate3d(1,0,0,180deg) translateZ(4rem); }}
[data-side='1'] .dot:nth-of-type(1) {{ grid-area: five; }}
[data-side='2'] .dot:nth-of-type(1) {{ grid-area: one; }}
[data-side='2'] .dot:nth-of-type(2) {{ grid-area: nine; }}
[data-side='3'] .dot:nth-of-type(1) {{ grid-area: one; }}
[data-side='3'] .dot:nth-of-type(2) {{ grid-area: five; }}
[data-side='3'] .dot:nth-of-type(3) {{ grid-area: nine; }}
[data-side='4'] .dot:nth-of-type(1) {{ grid-area: one; }}
[data-side='4'] .dot:nth-of-type(2) {{ grid-area: three; }}
[data-side='4'] .dot:nth-of-type(3) {{ grid-area: seven; }}
[data-side='4'] .dot:nth-of-type(4) {{ grid-area: nine; }}
[data-side='5'] .dot:nth-of-type(1) {{ grid-area: one; }}
[data-side='5'] .dot:nth-of-type(2) {{ grid-area: three; }}
[data-side='5'] .dot:nth-of-type(3) {{ grid-area: five; }}
[data-side='5'] .dot:nth-of-type(4) {{ grid-area: seven; }}
[data-side='5'] .dot:nth-of-type(5) {{ grid-area: nine; }}
[data-side='6'] .dot:nth-of-type(1) {{ grid-area: one; }}
[data-side='6'] .dot:nth-of-type(2) {{ grid-area: three; }}
[data-side='6'] .dot:nth-of-type(3) {{ grid-area: four; }}
[data-side='6'] .dot:nth-of-type(4) {{ grid-area: six; }}
[data-side='6'] .dot:nth-of-type(5) {{ grid-area: seven; }}
[data-side='6'] .dot:nth-of-type(6) {{ grid-area: nine; }}
.hint {{ color: white; font-size: 1.2em; text-align: center; margin-top: 20px;
    text-shadow: 0 2px 4px rgba(0,0,0,0.3); animation: pulse 2s infinite; }}
@keyframes pulse {{ 0%,100% {{ opacity:1; }} 50% {{ opacity:0.6; }} }}
.close-btn {{
    position: fixed; top: 15px; right: 15px;
    background: rgba(255,255,255,0.9); border: none;
    width: 40px; height: 40px; border-radius: 50%;
    font-size: 20px; cursor: pointer; z-index: 100;
    box-shadow: 0 2px 8px rgba(0,0,0,0.3);
}}
</style>
</head>
<body onclick='rollDice()'>
<button class='close-btn' onclick='event.stopPropagation(); closePopup();'>✕</button>
<div class='dice' id='diceContainer'></div>
<p class='hint'>🤳 هز الهاتف أو انقر لرمي النرد</p>
<script>
var diceCount = {count};
var rolling = false;
function createDie(n) {{
    var die = document.createElement('ol');
    die.className = 'die-list ' + (n % 2 === 1 ? 'even-roll' : 'odd-roll');
    die.id = 'die-' + n;
    die.dataset.roll = '1';
    for (var s = 1; s <= 6; s++) {{
        var li = document.createElement('li');
        li.className = 'die-item';
        li.dataset.side = s;
        for (var d = 0; d < s; d++) {{
            var dot = document.createElement('span');
            dot.className = 'dot';
            li.appendChild(dot);
        }}
        die.appendChild(li);
    }}
    return die;
}}

function init() {{
    var container = document.getElementById('diceContainer');
    for (var i = 1; i <= diceCount; i++) {{
        container.appendChild(createDie(i));
    }}
}}

function getRandomNumber(min, max) {{
    return Math.floor(Math.random() * (max - min + 1)) + min;
}}
function rollDice() {{
    if (rolling) return;
    rolling = true;
    window.location.href = 'eco://diceroll';
    var dice = document.querySelectorAll('.die-list');
    var results = [];
    dice.forEach(function(die) {{
        die.classList.toggle('odd-roll');
        die.classList.toggle('even-roll');
        var val = getRandomNumber(1, 6);
        die.dataset.roll = val;
        results.push(val);
    }});
    setTimeout(function() {{
        rolling = false;
        window.location.href = 'eco://diceresult/' + results.join(',');
    }}, 1800);
}}

function closePopup() {{
    window.location.href = 'eco://diceresult/0';
}}

function playSound() {{
    try {{
        var ctx = new (window.AudioContext || window.webkitAudioContext)();
        var osc = ctx.createOscillator();
        var gain = ctx.createGain();
        osc.connect(gain);
        gain.connect(ctx.destination);
        osc.frequency.setValueAtTime(200, ctx.currentTime);
        osc.frequency.exponentialRampToValueAtTime(80, ctx.currentTime + 0.15);
        gain.gain.setValueAtTime(0.3, ctx.currentTime);
        gain.gain.exponentialRampToValueAtTime(0.01, ctx.currentTime + 0.2);
        osc.start(ctx.currentTime);
        osc.stop(ctx.currentTime + 0.2);
    }} catch(e) {{}}
}}

init();
</script>
</body>
</html>";
        }
    }
}
