// The support widget that the admin's embed code loads: SupportWidget(helpdeskUrl[, 'left'|'right']).
// With a position it adds a "Support" tab on that side of the page; every <a class="SupportWidget">
// opens the same form. The form is the help desk's NewIssue page in simple-master mode, in a frame.
function SupportWidget(url, position) {
    var box = null;

    function open() {
        if (box) return false;
        box = document.createElement("div");
        box.style.cssText = "position:fixed;top:10%;left:50%;width:640px;margin-left:-320px;height:80%;background:#fff;border:1px solid #888;z-index:10000";
        var close = document.createElement("a");
        close.href = "#";
        close.innerHTML = "close";
        close.style.cssText = "float:right;padding:4px";
        close.onclick = function () { document.body.removeChild(box); box = null; return false; };
        var frame = document.createElement("iframe");
        frame.src = url + "/NewIssue.aspx?SimpleMaster=1";
        frame.style.cssText = "width:100%;height:92%;border:0";
        box.appendChild(close);
        box.appendChild(frame);
        document.body.appendChild(box);
        return false;
    }

    function init() {
        if (position) {
            var tab = document.createElement("a");
            tab.href = "#";
            tab.className = "SupportWidget";
            tab.innerHTML = "Support";
            tab.style.cssText = "position:fixed;top:45%;" + (position == "right" ? "right" : "left") + ":0;padding:8px;background:#333;color:#fff;z-index:9999";
            document.body.appendChild(tab);
        }
        var links = document.getElementsByTagName("a");
        for (var i = 0; i < links.length; i++) {
            if ((" " + links[i].className + " ").indexOf(" SupportWidget ") >= 0) links[i].onclick = open;
        }
    }

    if (document.body) init();
    else window.addEventListener("load", init);
}
