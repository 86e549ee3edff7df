function onLoad() {
    Form.Attributes.name.setFocus();
}
