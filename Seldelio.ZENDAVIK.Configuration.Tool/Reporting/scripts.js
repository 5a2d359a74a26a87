// Shows or hides the J1939 columns of the routing tables, following the checkbox.
function toggleJ1939Fields() {
    var boxes = document.getElementsByName("chkShowJ1939Fields");
    var show = false;
    for (var i = 0; i < boxes.length; i++) {
        if (boxes[i].checked) { show = true; }
    }
    var cells = document.getElementsByClassName("j1939-fields");
    for (var j = 0; j < cells.length; j++) {
        cells[j].style.display = show ? "table-cell" : "none";
    }
}
