function hello(name) {
  var message = "hi " + name;
  return message;
}
